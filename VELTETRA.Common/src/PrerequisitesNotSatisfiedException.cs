using System;

namespace VELTETRA.Common
{
    /// <summary>
    /// Gets thrown when required configuration or components are missing.
    /// </summary>
    public class PrerequisitesNotSatisfiedException : Exception
    {
        /// <summary>
        /// The message goes unchanged to Exception and is exposed as Message.
        /// </summary>
        public PrerequisitesNotSatisfiedException(string message)
            : base(message) { }
    }
}
