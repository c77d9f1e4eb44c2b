/*
 * Placed on an assembly, once for each type that the service provider registry builds when it
 * loads that assembly; Singleton says whether the one instance built is kept for every lookup.
 */
using System;

namespace Common.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true, Inherited = false)]
    public class ConstructOnLoadAttribute : Attribute
    {
        public ConstructOnLoadAttribute(Type pType, bool pSingleton)
        {
            mType = pType;
            mSingleton = pSingleton;
        }

        public Type Type
        {
            get { return mType; }
        }

        public bool Singleton
        {
            get { return mSingleton; }
        }

        private Type mType;
        private bool mSingleton;
    }
}
