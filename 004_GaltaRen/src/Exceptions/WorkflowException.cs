/*
 * Exception type for workflow failures, adding nothing beyond the standard constructors.
 */
using System;

namespace GaltaRen.Exceptions
{
    [Serializable]
    public class WorkflowException : Exception
    {
        public WorkflowException() : base() { }
        public WorkflowException(string message) : base(message) { }
        public WorkflowException(string message, System.Exception inner) : base(message, inner) { }
    }
}
