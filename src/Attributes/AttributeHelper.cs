/*
 * Reads attributes of type ATTR_TYPE from types, properties and other reflection members. It
 * returns them as a typed array, as a presence check or as one instance. The generic TYPE
 * overloads only turn the type argument into a Type and forward the call. Lookups on an
 * ICustomAttributeProvider never include inherited attributes.
 */
namespace Common.Attributes
{
    using System;
    using System.Linq;
    using System.Reflection;

    public static class AttributeHelper<ATTR_TYPE>
        where ATTR_TYPE : System.Attribute
    {
        public static ATTR_TYPE[] GetCustomAttributes(
            Type pType,
            bool pInherit)
        {
            // The as cast yields null instead of throwing when the returned array is not typed as
            // ATTR_TYPE[].
            return pType.GetCustomAttributes(
                typeof(ATTR_TYPE),
                pInherit) as ATTR_TYPE[];
        }

        public static ATTR_TYPE[] GetCustomAttributes<TYPE>(
            bool pInherit)
        {
            return GetCustomAttributes(typeof(TYPE), pInherit);
        }

        public static ATTR_TYPE[] GetPropertyCustomAttributes(
            Type pType,
            string pPropertyName,
            bool pInherit)
        {
            // This lookup finds only a public property. A missing one becomes an ArgumentException
            // naming the property and the type's assembly-qualified name.
            var prop = pType.GetProperty(pPropertyName);
            if (prop == null)
            {
                throw new ArgumentException(
                    string.Format(
                        "Property {0} of Type {1} does not exist",
                        pPropertyName,
                        pType.AssemblyQualifiedName));
            }
            return prop.GetCustomAttributes(
                typeof(ATTR_TYPE),
                pInherit) as ATTR_TYPE[];
        }

        public static ATTR_TYPE[] GetPropertyCustomAttributes<TYPE>(string pPropertyName, bool pInherit)
        {
            return GetPropertyCustomAttributes(typeof(TYPE), pPropertyName, pInherit);
        }

        public static bool IsDeclared(ICustomAttributeProvider pProp)
        {
            return pProp.GetCustomAttributes(typeof(ATTR_TYPE), false).Count() > 0;
        }

        public static bool IsDeclared(
            ICustomAttributeProvider pProp, 
            Func<ATTR_TYPE, bool> pPredicate)
        {
            var filteredAttributes = pProp.GetCustomAttributes(typeof(ATTR_TYPE), false);
            // Count runs the predicate on every declared attribute rather than stopping at the
            // first match.
            return filteredAttributes.Cast<ATTR_TYPE>().Count(pPredicate) > 0;
        }

        public static ATTR_TYPE GetAttribute(
            ICustomAttributeProvider pProp)
        {
            // If more than one attribute it will throw an exception
            var attrs = pProp.GetCustomAttributes(typeof(ATTR_TYPE), false);

            // Single also throws when no attribute is declared.
            return attrs.Single() as ATTR_TYPE;
        }

        public static bool TryGetAttribute(
            ICustomAttributeProvider pProp, 
            out ATTR_TYPE pAttribute)
        {
            // SingleOrDefault gives null when none is declared, so the method returns false. It
            // still throws when two or more are declared.
            var attr = pProp.GetCustomAttributes(typeof(ATTR_TYPE), false).SingleOrDefault();

            pAttribute = attr as ATTR_TYPE;
               
            return pAttribute != null;
        }
    }
}
