using System;

namespace Common.Utility
{
    /// <summary>
    /// Handler shapes a weak handler offers; a WeakEvent's getter picks the one that converts to
    /// its delegate type, e.g. s => s.Handler.
    /// </summary>
    public interface IWeakEventRegistrySignatures
    {
        /// <summary>
        /// The EventHandler shape.
        /// </summary>
        void Handler(object pSender, EventArgs pArgs);

        /// <summary>
        /// The EventHandler&lt;TEventArgs&gt; shape.
        /// </summary>
        void Handler<TEventArgs>(object pSender, TEventArgs pArgs);
    }
}
