/*
 * Marker attribute allowed on any target, carrying an EnforcePrivate flag that starts true and can
 * be set to false where the attribute is applied.
 */
using System;

namespace Common.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public class PrivateDefaultConstructorAttribute : Attribute
    {
        private bool mEnforcePrivate;
        public PrivateDefaultConstructorAttribute()
        {
            // by default constructors are enforced private
            mEnforcePrivate = true;
        }

        public bool EnforcePrivate
        {
            get { return mEnforcePrivate; }
            set { mEnforcePrivate = value; }
        }
    }
}
