using System;
using System.Reflection;

namespace Common.Utility
{
    /// <summary>
    /// Wraps event handlers in weak handlers that hold the handler's target only weakly, so an
    /// event does not keep its subscribers alive.
    /// </summary>
    public static class WeakEventRegistry
    {
        /// <summary>
        /// Wraps pHandler in a weak handler and passes the delegate pGetter picks from it to pAdd.
        /// Once the target has been collected, the weak handler passes that delegate to pRemove.
        /// </summary>
        public static void Register<E>(Action<E> pAdd, E pHandler, Func<IWeakEventRegistrySignatures, E> pGetter, Action<E> pRemove)
        {
            WeakHandler<E> weakHandler = new WeakHandler<E>(pHandler as Delegate, pRemove);
            weakHandler.WeakDelegate = pGetter(weakHandler);
            pAdd(weakHandler.WeakDelegate);
        }

        /// <summary>
        /// Passes to pRemove the weak delegate Register made for pHandler (same target and method).
        /// </summary>
        public static void Unregister<E>(Func<E, E> pRemove, E pHandler)
        {
            Delegate handler = pHandler as Delegate;
            // Removing null changes nothing and gives back the current handler list.
            Delegate handlers = pRemove(default(E)) as Delegate;
            if (handler == null || handlers == null)
            {
                return;
            }

            // Searched from the end, as Delegate.Remove takes the last matching occurrence.
            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = invocationList.Length - 1; i >= 0; i--)
            {
                WeakHandler<E> weakHandler = invocationList[i].Target as WeakHandler<E>;
                if (weakHandler != null && weakHandler.IsFor(handler))
                {
                    pRemove(weakHandler.WeakDelegate);
                    return;
                }
            }
        }

        /// <summary>
        /// Holds the handler's method and, weakly, its target (none for a static handler).
        /// </summary>
        [Serializable]
        private class WeakHandler<E> : IWeakEventRegistrySignatures
        {
            private WeakReference mTarget;
            private MethodInfo mMethod;
            private Action<E> mRemove;

            public WeakHandler(Delegate pHandler, Action<E> pRemove)
            {
                if (pHandler.Target != null)
                {
                    mTarget = new WeakReference(pHandler.Target);
                }
                mMethod = pHandler.Method;
                mRemove = pRemove;
            }

            /// <summary>
            /// The delegate the getter picked from this handler, as added to the event.
            /// </summary>
            public E WeakDelegate { get; set; }

            public bool IsFor(Delegate pHandler)
            {
                if (mMethod != pHandler.Method)
                {
                    return false;
                }
                if (mTarget == null)
                {
                    return pHandler.Target == null;
                }
                return ReferenceEquals(mTarget.Target, pHandler.Target);
            }

            /// <summary>
            /// Binds the method to its target as a delegate of type D, or gives null and removes
            /// this handler from the event once the target has been collected.
            /// </summary>
            private D Bind<D>() where D : class
            {
                object target = null;
                if (mTarget != null)
                {
                    target = mTarget.Target;
                    if (target == null)
                    {
                        mRemove(WeakDelegate);
                        return null;
                    }
                }
                return Delegate.CreateDelegate(typeof(D), target, mMethod) as D;
            }

            public void Handler(object pSender, EventArgs pArgs)
            {
                EventHandler handler = Bind<EventHandler>();
                if (handler != null)
                {
                    handler(pSender, pArgs);
                }
            }

            public void Handler<TEventArgs>(object pSender, TEventArgs pArgs)
            {
                EventHandler<TEventArgs> handler = Bind<EventHandler<TEventArgs>>();
                if (handler != null)
                {
                    handler(pSender, pArgs);
                }
            }
        }

        /// <summary>
        /// Handlers that do nothing, so WeakEvent.Fire can be called when no handler is attached.
        /// </summary>
        public sealed class EmptyWeakEventRegistryHandlers : IWeakEventRegistrySignatures
        {
            public static readonly EmptyWeakEventRegistryHandlers Instance = new EmptyWeakEventRegistryHandlers();

            private EmptyWeakEventRegistryHandlers()
            {
            }

            public void Handler(object pSender, EventArgs pArgs)
            {
            }

            public void Handler<TEventArgs>(object pSender, TEventArgs pArgs)
            {
            }
        }
    }
}
