/*
 * Pairs a recovery action with a delay in milliseconds. The parameterless constructor leaves Type
 * at the enum's zero value and Delay at zero, and both properties can be reassigned at any time.
 */
using System;

namespace Lormedex.ServiceUtils
{
    /// The FailureAction class is used to represent 
    /// the behavior when a failure is encountered.
    /// The class has two parameters:  a RecoverAction (enum) and 
    /// a delay expressed in milliseconds.
    public class FailureAction
    {
        private RecoverAction type;
        private int delay;

        public FailureAction()
        {
        }

        public FailureAction(RecoverAction actionType, int actionDelay)
        {
            type = actionType;
            delay = actionDelay;
        }

        public RecoverAction Type
        {
            set { type = value; }
            get { return type; }
        }
        public int Delay
        {
            set { delay = value; }
            get { return delay; }
        }
    }
}
