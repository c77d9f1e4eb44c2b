namespace Common.Reflection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Common.Exceptions;
    using Common.Logging;

    /// <summary>
    /// Finds instantiable classes in one assembly that derive from or implement a given type,
    /// including open generic definitions.
    /// </summary>
    public class AssemblyReflector
    {
        private static readonly ILog cLog = LogFactory.GetLogger(typeof(AssemblyReflector));

        public delegate bool FilterEntityDel(Type pType);

        private Assembly mAssembly;

        public AssemblyReflector(Assembly pAssembly)
        {
            mAssembly = pAssembly;
        }

        public Type[] GetConcreteDerivedTypes(Type pAncestor)
        {
            return GetConcreteDerivedTypes(pAncestor, null);
        }

        public Type[] GetConcreteDerivedTypes(
            Type pAncestor, 
            FilterEntityDel pFilterDel)
        {
            return GetConcreteDerivedTypes(
                pAncestor,
                pAssembly => pAssembly.GetExportedTypes(),
                pFilterDel);
        }

        /// <summary>
        /// pAssemblyQueryAction chooses which types are scanned; the default is the exported types
        /// only.
        /// </summary>
        public Type[] GetConcreteDerivedTypes(
            Type pAncestor,
            Func<Assembly, Type[]> pAssemblyQueryAction,
            FilterEntityDel pFilterDel)
        {
            // Collect the concrete types of the assembly that derive from the ancestor
            var candidtateList = new List<Type>();
            try
            {
                // query the types with the supplied action
                var types = pAssemblyQueryAction(mAssembly);
                foreach (var type in types)
                {

                    if (type.IsClass && !type.IsAbstract)
                    {
                        Type realType = null;
                        if (pAncestor.IsGenericTypeDefinition)
                        {
                            // For an open generic ancestor the candidate is matched
                            // against the generic type definition of the implemented
                            // interface or of one of its base classes.
                            if (pAncestor.IsInterface)
                            {
                                // The first implemented interface of the ancestor's generic
                                // definition; a class may implement it with several type arguments.
                                var inter = Array.Find(type.GetInterfaces(), pItem => pItem.IsGenericType && pItem.GetGenericTypeDefinition() == pAncestor);
                                // make sure it's an assignable type
                                if (inter != null && pAncestor.IsAssignableFrom(inter.GetGenericTypeDefinition()))
                                {
                                    realType = type;
                                }
                            }
                            // Crawl the tree of base classes looking for a generic base
                            // whose definition matches the ancestor.
                            else
                            {
                                // Starts at the candidate itself, so a closed generic class of the
                                // ancestor definition also matches.
                                for (var baseType = type;
                                    baseType != typeof(object);
                                    baseType = baseType.BaseType)
                                {
                                    // For a definition such as Base<> this matches Derived :
                                    // Base<int>; a closed Base<int> never reaches here and goes
                                    // through IsAssignableFrom.
                                    if (
                                        baseType.IsGenericType
                                        && pAncestor.IsAssignableFrom(baseType.GetGenericTypeDefinition()))
                                    {
                                        realType = type;
                                        break;
                                    }
                                }
                            }
                        }
                        // Not generic type definition
                        else if (pAncestor.IsAssignableFrom(type))
                        {
                            realType = type;
                        }

                        // We found a type that derives from the ancestor
                        if (realType != null &&
                             (pFilterDel == null || pFilterDel(realType)))
                        {
                            candidtateList.Add(realType);
                        }
                    }
                }
            }
            catch (NotSupportedException e)
            {
                if (cLog.IsDebugEnabled)
                {
                    cLog.DebugFormat(
                        "Exception calling GetConcreteDerivedTypes() for Assembly {0}",
                        e,
                        mAssembly.FullName);
                }
            }

            return candidtateList.ToArray();
        }  
    }
}
