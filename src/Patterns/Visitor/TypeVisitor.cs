/*
 * Routes a Type to a handler method chosen by attribute, and a visited object to a handler chosen
 * by generic interface. TypeVisitorUtil scans the concrete visitor class once, in its static
 * constructor, for instance methods marked with TypeVisitorMethodAttribute, checks they have the
 * signature void (Type), and maps each declared type to an open-instance delegate.
 * TypeVisitor.Visit looks up the exact Type and calls the matched method on itself, or falls to
 * InvocationNotFound; a handler for a base type does not catch its derived types, and null is
 * keyed by NullType. VisitorBase.Visit forwards to IVisitor<T>.Visit when the visitor implements
 * it, otherwise to VisitDefault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common.Patterns.Visitor
{
    /// <summary>
    /// A visitor based on the well known visitor pattern documented here:
    /// see http://en.wikipedia.org/wiki/Visitor_pattern
    /// </summary>
    public abstract class TypeVisitor<CONCRETE_TYPE> where CONCRETE_TYPE : TypeVisitor<CONCRETE_TYPE>
    {
        protected TypeVisitor()
        {
            // Makes sure the instance is a CONCRETE_TYPE: class A : TypeVisitor<A> passes, but
            // class B : TypeVisitor<A> that does not derive from A throws here.
            if (!(typeof(CONCRETE_TYPE).IsAssignableFrom(GetType())))
            {
                throw new ArgumentException(string.Format("The type {0} must be a subclass of the CONCRETE_TYPE {1} and TypeVisitor<{1}>", GetType().AssemblyQualifiedName, typeof(CONCRETE_TYPE).AssemblyQualifiedName));
            }
        }

        protected virtual void Visit(Type pType)
        {
            // The constructor check means the cast never yields null, so handlers always get the
            // visitor itself.
            if (!TypeVisitorUtil<CONCRETE_TYPE>.TryInvoke(this as CONCRETE_TYPE, pType))
            {
                InvocationNotFound(pType);
            }
        }

        /// <summary>
        /// Default throws for a type with no handler; override it to ignore or log such types.
        /// </summary>
        protected virtual void InvocationNotFound(Type pType)
        {
            throw new ArgumentException(string.Format("The type {0} has not been associated with an appropriate method via the TypeVisitorMethod attribute on class {1}", pType == null ? "null" : pType.AssemblyQualifiedName, typeof(CONCRETE_TYPE).AssemblyQualifiedName));
        }
    }

    // used in the implementation because null cannot be a lookup key
    internal sealed class NullType
    {
    }

    public sealed class TypeVisitorUtil<CONCRETE_TYPE>
    {
        /// <summary>
        /// Builds the table once per CONCRETE_TYPE; signature or duplicate errors thrown by
        /// CreateLookup surface as TypeInitializationException on first use.
        /// </summary>
        static TypeVisitorUtil()
        {
            sLookup = CreateLookup();
        }

        private static readonly Dictionary<Type, Action<CONCRETE_TYPE, Type>> sLookup;
        private static Dictionary<Type, Action<CONCRETE_TYPE, Type>> CreateLookup()
        {
            Dictionary<Type, Action<CONCRETE_TYPE, Type>> lDict = new Dictionary<Type, Action<CONCRETE_TYPE, Type>>();
            Type lType = typeof(CONCRETE_TYPE);
            // Public and nonpublic instance methods are both scanned, so handlers may be private
            // or protected.
            foreach (MethodInfo lInfo in lType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                object[] lAttributes = lInfo.GetCustomAttributes(typeof(TypeVisitorMethodAttribute), true);
                ParameterInfo[] lParams = lInfo.GetParameters();
                // Only methods carrying the attribute are checked; a method without it has no
                // attributes to loop over and is skipped.
                if (lAttributes.Length > 0
                    && (lInfo.ReturnType != typeof(void) || lParams.Length != 1 || lParams[0].ParameterType != typeof(Type)))
                {
                    string lMethodSig = string.Format("{0} {1} ({2})", lInfo.ReturnType, lInfo.Name, string.Join(",", lParams.Select(x => x.ParameterType.Name + " " + x.Name).ToArray()));
                    throw new ArgumentException(string.Format("The TypeVisitorMethod attribute expects a signature of 'void (Type pType)', the method {0} does not have this signature", lMethodSig));
                }
                else
                {
                    foreach (TypeVisitorMethodAttribute lAttribute in lAttributes)
                    {
                        // A handler declared for null is stored under NullType, since a dictionary
                        // key cannot be null.
                        Type lTargetType = KeyType(lAttribute.Type);
                        // One type may have only one handler; a second claim for it, even from a
                        // different method, throws naming both methods.
                        if (lDict.ContainsKey(lTargetType))
                        {
                            throw new ArgumentException(string.Format("Method {0} has declared handling for type {1}, this type is already handled by the method {2}", lInfo.Name, lAttribute.Type == null ? "null" : lAttribute.Type.AssemblyQualifiedName, lDict[lTargetType].Method.Name));
                        }
                        else
                        {
                            // The delegate is open-instance: its first argument is the visitor to
                            // call the method on, so one table serves every instance of
                            // CONCRETE_TYPE.
                            Action<CONCRETE_TYPE, Type> lDel = Delegate.CreateDelegate(typeof(Action<CONCRETE_TYPE, Type>), lInfo) as Action<CONCRETE_TYPE, Type>;
                            lDict.Add(lTargetType, lDel);
                        }
                    }
                }
            }
            return lDict;
        }

        private static Type KeyType(Type pType)
        {
            return pType == null ? typeof(NullType) : pType;
        }

        /// <summary>
        /// Since the dictionary key is a type, null types will be converted to NullType
        /// </summary>
        public static bool TryInvoke(CONCRETE_TYPE pThis, Type pType)
        {
            Action<CONCRETE_TYPE, Type> lDel = null;
            // Lookup is by exact Type, so a handler for Stream is not found for FileStream.
            if (!sLookup.TryGetValue(KeyType(pType), out lDel))
            {
                return false;
            }

            lDel(pThis, pType);
            return true;
        }
    }

    /// <summary>
    /// Chooses a visit method by the generic type argument the caller uses rather than through
    /// attributes.
    /// </summary>
    public abstract class VisitorBase : IVisitor
    {
        /// <summary>
        ///  base visitable is a language instance semantic to visitable
        ///  the visitable 'self' is how you would normally intercept the object, the base visitable invokes the
        ///  base types visit() function
        /// 
        /// </summary>
        /// <typeparam name="TVisitable"></typeparam>
        /// <param name="pObj"></param>
        protected virtual void VisitBase<TVisitable>(TVisitable pObj)
        {
            // Does nothing unless the object implements IBaseVisitable for TVisitable; otherwise
            // it calls BaseAccept with this visitor.
            IBaseVisitable<TVisitable> lVisitable = pObj as IBaseVisitable<TVisitable>;
            if (lVisitable != null)
            {
                lVisitable.BaseAccept(this);
            }
        }

        /// <summary>
        /// base visitable is not languge instance semantic, it is just like a normal visitable
        /// i.e. the base visitable is not actually invoked, the normal visitable is invoked, and intercepted 
        /// by the appropriate visit method
        /// </summary>
        /// <typeparam name="TVisitable"></typeparam>
        /// <param name="pObj"></param>
        protected virtual void VisitDefault<TVisitable>(TVisitable pObj)
        {
        }

        #region IVisitor Members

        public virtual void Visit<TVisitable>(TVisitable pObj)
        {
            // verbose process
            // if an IVisitor interface exists which matches TVisitable exactly, use it
            // if not then revert to Visit by default which wont do much since it derives
            // from IVisitable. I use this method to intercept parent in some base type scenarios

            IVisitor<TVisitable> lVisit = this as IVisitor<TVisitable>;
            // The interface match uses the static type argument, not the runtime type of pObj:
            // Visit<object>(x) looks only for IVisitor<object>.
            if (lVisit == null)
            {
                VisitDefault(pObj);
            }
            else
            {
                lVisit.Visit(pObj);
            }
        }

        #endregion
    }
}
