/*
 * Wraps a delegate of type T so that firing it calls each handler in its invocation list one by
 * one. Each handler's exception is logged and then either swallowed or collected into one
 * MulticastEventDispatchException thrown after all handlers ran. Per closed T, a static emitted
 * method forwards T's arguments to the matching Dispatch overload, and Fire binds it to the
 * instance as a T. A second static emitted delegate, built from the first non-null delegate any
 * instance receives, invokes a single handler with those arguments. The handler list and the
 * swallow flag are per instance.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Common.Exceptions;
namespace Common.Utility
{
    public class SafeEventDispatcher<T>
    {
        private static readonly Common.Logging.ILog cLog = Common.Logging.LogFactory.GetLogger(typeof (SafeEventDispatcher<T>));
        /// <summary>
        /// The handlers to call; a null value makes every Dispatch overload return without doing
        /// anything.
        /// </summary>
        private T mEventDelegate;
        /// <summary>
        /// True logs handler exceptions and continues; false also collects them and throws them
        /// together at the end of Dispatch.
        /// </summary>
        private bool mLogAndSwallowException;

        /// <summary>
        /// The T handed out by Fire, created on first read and reused by this instance afterward.
        /// </summary>
        private T mEventInterceptorDelegate;
        /// <summary>
        /// Shared by every instance of this closed type: a ParameterizedDelegate whose first
        /// argument is one handler and whose other arguments are T's, which it passes on to that
        /// handler's Invoke.
        /// </summary>
        private static Delegate sWrapperDel = null;
        private static object sWrapperDelLock = new object();
        /// <summary>
        /// Built once per closed T during type initialization, before any constructor runs.
        /// </summary>
        private static DynamicMethod sEventInterceptorMethod = GenerateEventMethod();

        public SafeEventDispatcher(T pEventDelegate, bool pLogAndSwallowException)
        {
            this.mEventDelegate = pEventDelegate;
            this.mLogAndSwallowException = pLogAndSwallowException;

            // The unlocked test skips the lock once the wrapper exists, and the test inside the
            // lock keeps two racing constructors from both generating it. A null delegate leaves
            // the wrapper for a later instance to build.
            if (sWrapperDel == null && pEventDelegate != null)
            {
                lock (sWrapperDelLock)
                {
                    if (sWrapperDel == null)
                    {
                        System.Threading.Interlocked.Exchange(ref sWrapperDel,
                            GenerateWrapperDelegate(pEventDelegate));
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to logging and swallowing, so a failing handler never makes Fire throw.
        /// </summary>
        public SafeEventDispatcher(T pEventDelegate) : this(pEventDelegate, true)
        {
        }

        #region Generic libraries to generate delegates to dispatch event based on invokation
        protected static DynamicMethod GenerateEventMethod()
        {
            // Gathers the parameter types of T's Invoke; for EventHandler these are object and
            // EventArgs.
            MethodInfo invokeMethod = typeof(T).GetMethod("Invoke",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            ParameterInfo[] paramInfos = invokeMethod.GetParameters();
            Type[] paramTypes = new Type[paramInfos.Length];
            int i = 0;
            foreach (ParameterInfo paramInfo in paramInfos)
            {
                paramTypes[i] = paramInfo.ParameterType;
                i++;
            }

            MethodInfo dispatchMethod = null;
            //Find a method which is most suitable to match with the passed in T args from 0 to 5
            MemberInfo[] pms = typeof(SafeEventDispatcher<T>).GetMember("Dispatch*",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public
                | BindingFlags.InvokeMethod);
            // Keeps the first member named exactly Dispatch whose parameter count equals Invoke's,
            // so only delegate types with zero to five parameters find a match; the exact name
            // check drops other members the Dispatch* prefix pattern returns.
            foreach (MemberInfo mi in pms)
            {
                MethodInfo methodInfo = (MethodInfo)mi;
                if (methodInfo.Name.Equals("Dispatch") && methodInfo.GetParameters().Length == paramTypes.Length)
                {
                    // Looking the definition up with its own generic parameters as parameter types
                    // picks the overload of that arity. Closing it with T's types then turns,
                    // e.g., Dispatch<P1, P2> into Dispatch<object, EventArgs> for EventHandler.
                    if (methodInfo.IsGenericMethod)
                    {
                        //Get the generic method by definition using its generic arguments as signature
                        dispatchMethod = typeof(SafeEventDispatcher<T>).GetMethod("Dispatch",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                            methodInfo.GetGenericArguments(), null);
                        //Then close the generic method to cater to our syntactic specialisation
                        dispatchMethod = dispatchMethod.MakeGenericMethod(paramTypes);
                        break;
                    }
                    else
                    {
                        // Zero parameters map to the non-generic Dispatch().
                        dispatchMethod = typeof(SafeEventDispatcher<T>).GetMethod("Dispatch",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                            Type.EmptyTypes, null);
                        break;
                    }
                }
            }
            // The dynamic method takes the dispatcher first and then T's arguments, e.g.
            // (SafeEventDispatcher<EventHandler>, object, EventArgs); binding the first to an
            // instance in Fire leaves exactly T's signature.
            Type[] dynargsT = new Type[paramTypes.Length + 1];
            dynargsT[0] = typeof(SafeEventDispatcher<T>);
            i = 1;
            foreach (Type paramT in paramTypes)
            {
                dynargsT[i] = paramT;
                i++;
            }
            DynamicMethod method = new DynamicMethod(typeof(T).FullName, invokeMethod.ReturnType, 
                dynargsT, typeof(SafeEventDispatcher<T>), true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);//Very important, to push the "this" reference on the IL call stack            
            i = 1;
            foreach (ParameterInfo paramInfo in paramInfos)
            {
                // Arguments 1 to n are T's parameters, pushed in order after the dispatcher.
                il.Emit(OpCodes.Ldarg_S, i);
                i++;
            }
            // Every Dispatch overload is virtual, so callvirt is emitted and a subclass override
            // receives the call.
            if (dispatchMethod.IsAbstract || dispatchMethod.IsVirtual)
                il.Emit(OpCodes.Callvirt, dispatchMethod);
            else il.Emit(OpCodes.Call, dispatchMethod);
            il.Emit(OpCodes.Ret);
            return method;
        }

        protected Delegate GenerateWrapperDelegate(T pDelegate)
        {
            // Takes the parameter types from the given delegate's Method and finds T's Invoke
            // overload taking exactly those types.
            Delegate del = pDelegate as Delegate;
            ParameterInfo[] paramInfos = del.Method.GetParameters();
            Type[] paramTypes = new Type[paramInfos.Length];
            int i = 0;
            foreach (ParameterInfo paramInfo in paramInfos)
            {
                paramTypes[i] = paramInfo.ParameterType;
                i++;
            }

            MethodInfo invokeMethod = typeof(T).GetMethod("Invoke",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, paramTypes, null);

                // Mirrors GenerateEventMethod, but the first argument is the handler, typed as
                // Delegate, and T's Invoke is called on it with the remaining arguments.
                Type[] dynargsT = new Type[paramTypes.Length + 1];
                dynargsT[0] = typeof(Delegate);
                i = 1;
                foreach (Type paramT in paramTypes)
                {
                    dynargsT[i] = paramT;
                    i++;
                }
                System.Reflection.Emit.DynamicMethod method = new System.Reflection.Emit.DynamicMethod(typeof(T).FullName,
                    del.Method.ReturnType, dynargsT, this.GetType(), true);
                ILGenerator il = method.GetILGenerator();

                il.Emit(OpCodes.Ldarg_0);//Push the target delegate on the IL call stack
                i = 1;
                foreach (ParameterInfo paramInfo in paramInfos)
                {
                    il.Emit(OpCodes.Ldarg_S, i);
                    i++;
                }

				// Builds the name of the ParameterizedDelegate with one more type argument than
				// Invoke has parameters: the text up to and including the backtick, then that
				// count, then the assembly name, e.g. a count of 3 for EventHandler's two
				// parameters.
				string paramsType = typeof(ParameterizedDelegate<>).FullName;
				paramsType = paramsType.Substring(0, paramsType.LastIndexOf('`') + 1) + 
	                (paramInfos.Length + 1).ToString() + "," + 
	                typeof(ParameterizedDelegate<>).Assembly.FullName;

                Type delType = Type.GetType(paramsType);

                // Closing it over (Delegate, P1..Pn) yields exactly the type each Dispatch
                // overload casts sWrapperDel to, e.g. ParameterizedDelegate<Delegate, object,
                // EventArgs>.
                Type delGenericType = delType.MakeGenericType(dynargsT);

                if (invokeMethod.IsAbstract || invokeMethod.IsVirtual) il.Emit(OpCodes.Callvirt, invokeMethod);
                else il.Emit(OpCodes.Call, invokeMethod);

                il.Emit(OpCodes.Ret);
                // Left unbound, so the caller supplies the handler on every call.
                return method.CreateDelegate(delGenericType);
        }
        #endregion Generic libraries to generate delegates to dispatch event based on invokation

        public virtual T Fire
        {
            get
            {
                // CreateDelegate with this as target fills the dynamic method's first argument, so
                // invoking the returned T runs Dispatch on this instance with the caller's
                // arguments.
                if (mEventInterceptorDelegate == null && sEventInterceptorMethod != null)
                    mEventInterceptorDelegate = (T)(Object)sEventInterceptorMethod.CreateDelegate(
                        typeof(T), this);
                return mEventInterceptorDelegate;
            }
        }

        protected virtual void Dispatch()
        {
            MulticastDelegate md = mEventDelegate as MulticastDelegate;
            if (md != null)
            {
                //Dispatch to all listeners
                MulticastEventDispatchException eventEx = null;
                // Each handler runs in its own try, so one throwing handler does not stop the
                // rest. E.g. with three handlers where the second and third throw and swallowing
                // is off, all three run and one exception holding two is thrown afterward.
                Delegate[] delegates = md.GetInvocationList();
                // Casts the shared wrapper to the zero-argument form, which is the one generated
                // because only this non-generic Dispatch is chosen for a parameterless T.
                ParameterizedDelegate<Delegate> del = sWrapperDel as ParameterizedDelegate<Delegate>;
                foreach (Delegate d in delegates)
                {
                    try
                    {
                        del(d);
                    }
                    catch (Exception ex)
                    {
                        eventEx = HandleException(eventEx, ex, d);
                    }
                }
                if (eventEx != null) throw eventEx;
            }
        }
        /// <summary>
        /// Same loop as Dispatch() with one forwarded argument; the wrapper cast must match the
        /// arity generated for T.
        /// </summary>
        protected virtual void Dispatch<P1>(P1 pParm1)
        {
            MulticastDelegate md = mEventDelegate as MulticastDelegate;
            if (md != null)
            {
                MulticastEventDispatchException eventEx = null;
                Delegate[] delegates = md.GetInvocationList();
                ParameterizedDelegate<Delegate, P1> del =
                    sWrapperDel as ParameterizedDelegate<Delegate, P1>;
                foreach (Delegate d in delegates)
                {
                    try
                    {
                        del(d, pParm1);
                    }
                    catch (Exception ex)
                    {
                        eventEx = HandleException(eventEx, ex, d);
                    }
                }
                if (eventEx != null) throw eventEx;
            }
        }
        /// <summary>
        /// Two-argument form, which EventHandler's Fire reaches.
        /// </summary>
        protected virtual void Dispatch<P1, P2>(P1 pParm1, P2 pParm2)
        {
            MulticastDelegate md = mEventDelegate as MulticastDelegate;
            if (md != null)
            {
                MulticastEventDispatchException eventEx = null;
                Delegate[] delegates = md.GetInvocationList();
                ParameterizedDelegate<Delegate, P1, P2> del =
                    sWrapperDel as ParameterizedDelegate<Delegate, P1, P2>;
                foreach (Delegate d in delegates)
                {
                    try
                    {
                        del(d, pParm1, pParm2);
                    }
                    catch (Exception ex)
                    {
                        eventEx = HandleException(eventEx, ex, d);
                    }
                }
                if (eventEx != null) throw eventEx;
            }
        }
        protected virtual void Dispatch<P1, P2, P3>(P1 pParm1, P2 pParm2, P3 pParm3)
        {
            MulticastDelegate md = mEventDelegate as MulticastDelegate;
            if (md != null)
            {
                MulticastEventDispatchException eventEx = null;
                Delegate[] delegates = md.GetInvocationList();
                ParameterizedDelegate<Delegate, P1, P2, P3> del = 
                    sWrapperDel as ParameterizedDelegate<Delegate, P1, P2, P3>;
                foreach (Delegate d in delegates)
                {
                    try
                    {
                        del(d, pParm1, pParm2, pParm3);
                    }
                    catch (Exception ex)
                    {
                        eventEx = HandleException(eventEx, ex, d);
                    }
                }
                if (eventEx != null) throw eventEx;
            }
        }
        protected virtual void Dispatch<P1, P2, P3, P4>(P1 pParm1, P2 pParm2, P3 pParm3, P4 pParm4)
        {
            MulticastDelegate md = mEventDelegate as MulticastDelegate;
            if (md != null)
            {
                MulticastEventDispatchException eventEx = null;
                Delegate[] delegates = md.GetInvocationList();
                ParameterizedDelegate<Delegate, P1, P2, P3, P4> del =
                    sWrapperDel as ParameterizedDelegate<Delegate, P1, P2, P3, P4>;
                foreach (Delegate d in delegates)
                {
                    try
                    {
                        del(d, pParm1, pParm2, pParm3, pParm4);
                    }
                    catch (Exception ex)
                    {
                        eventEx = HandleException(eventEx, ex, d);
                    }
                }
                if (eventEx != null) throw eventEx;
            }
        }
        /// <summary>
        /// Largest arity handled; a T with more parameters has no matching overload.
        /// </summary>
        protected virtual void Dispatch<P1, P2, P3, P4, P5>(P1 pParm1, P2 pParm2, P3 pParm3, P4 pParm4, P5 pParm5)
        {
            MulticastDelegate md = mEventDelegate as MulticastDelegate;
            if (md != null)
            {
                MulticastEventDispatchException eventEx = null;
                Delegate[] delegates = md.GetInvocationList();
                ParameterizedDelegate<Delegate, P1, P2, P3, P4, P5> del =
                    sWrapperDel as ParameterizedDelegate<Delegate, P1, P2, P3, P4, P5>;
                foreach (Delegate d in delegates)
                {
                    try
                    {
                        del(d, pParm1, pParm2, pParm3, pParm4, pParm5);
                    }
                    catch (Exception ex)
                    {
                        eventEx = HandleException(eventEx, ex, d);
                    }
                }
                if (eventEx != null) throw eventEx;
            }
        }

        protected MulticastEventDispatchException HandleException(MulticastEventDispatchException pEventEx, 
            Exception pEx, Delegate pHandler)
        {
            // The message names the handler's target, which formats as empty for a static handler,
            // and its method.
            string errorMsg = String.Format(
                "Fire() exception invoking {0}.{1} handler",
                pHandler.Target, pHandler.Method.Name);

            // Every failure is logged, whatever the swallow flag says.
            cLog.Error(errorMsg, pEx);
            if (!mLogAndSwallowException)
            {
                // The aggregate is created on the first failure only and passed back in by the
                // caller for later ones; when swallowing, null is returned and Dispatch throws
                // nothing.
                if (pEventEx == null) pEventEx = new
                    MulticastEventDispatchException("Fire() exception");
                pEventEx.Add(pEx);
            }
            return pEventEx;
        }
    }
}
