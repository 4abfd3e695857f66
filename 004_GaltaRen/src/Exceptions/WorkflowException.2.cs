/*
 * Exception type for workflow failures with the standard constructors, including the serialization
 * constructor that goes with [Serializable].
 */
using System;
using System.Runtime.Serialization;

namespace GaltaRen.Exceptions
{
    [Serializable]
    public class WorkflowException : Exception
    {
        public WorkflowException()
        {
        }

        public WorkflowException(string message)
            : base(message)
        {
        }

        public WorkflowException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected WorkflowException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
