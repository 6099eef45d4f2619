/*
 * An exception that carries an OperationResultStatus alongside its message, so a catcher can read
 * which status the failed operation ended in.
 */
using System;

namespace VELTETRA.Common.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationResultStatus Status { get; }

        public OperationFailedException(OperationResultStatus status, string message) : base(message)
        {
            Status = status;
        }
    }
}
