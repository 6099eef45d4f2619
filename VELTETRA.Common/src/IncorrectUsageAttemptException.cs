/*
 * Defines an exception whose only constructor requires a message and passes it to Exception.
 */
using System;

namespace VELTETRA.Common
{
    public class IncorrectUsageAttemptException : Exception
    {
        public IncorrectUsageAttemptException(string message) 
            : base(message) { }
    }
}
