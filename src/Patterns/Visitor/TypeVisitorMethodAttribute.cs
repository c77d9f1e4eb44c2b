/*
 * Marks a method as the handler for one given type during visitor dispatch; because AllowMultiple
 * is true, a single method may carry several markers, one for each type it handles.
 */
using System;

namespace Common.Patterns.Visitor
{
    /// <summary>
    /// Defines methods that should handle visiting a specific type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public class TypeVisitorMethodAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TypeVisitorMethodAttribute"/> class.
        /// </summary>
        /// <param name="pType">Type supported by attributed method.</param>
        public TypeVisitorMethodAttribute(Type pType)
        {
            // The type is stored as given with no null check, and the public setter allows it to
            // be changed later.
            Type = pType;
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>Type.</value>
        public Type Type { get; set; }
    }
}
