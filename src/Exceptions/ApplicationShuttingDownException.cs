/*
 * Derives from ApplicationException and adds no state of its own; its three constructors pass an
 * optional message and inner exception unchanged to the base, so only its type sets it apart.
 */
namespace Common.Exceptions {
    #region using
    using System;
    #endregion

    public class ApplicationShuttingDownException : ApplicationException {
        #region Public methods
        public ApplicationShuttingDownException() { }
        public ApplicationShuttingDownException(string pMessage)
            : base(pMessage) {
        }
        public ApplicationShuttingDownException(string pMessage, Exception pEx) 
            : base(pMessage, pEx) {
        }
        #endregion
    }   
}
