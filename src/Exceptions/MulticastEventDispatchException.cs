/*
 * Thrown once a multicast event has been dispatched to every handler and at least one of them
 * failed; it holds each failed handler's exception in the order the handlers ran.
 */
namespace Common.Exceptions {
    #region using
    using System;
    using System.Collections.Generic;
    #endregion

    public class MulticastEventDispatchException : ApplicationException {
        private List<Exception> mExceptions = new List<Exception>();

        #region Public methods
        public MulticastEventDispatchException(string pMessage)
            : base(pMessage) {
        }

        public void Add(Exception pEx) {
            mExceptions.Add(pEx);
        }

        public IList<Exception> Exceptions {
            get { return mExceptions.AsReadOnly(); }
        }
        #endregion
    }
}
