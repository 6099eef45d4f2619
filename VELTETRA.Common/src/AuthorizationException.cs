/*
 * Defines an exception that carries no message and has only a parameterless constructor.
 */
using System;

namespace VELTETRA.Common
{
    public class AuthorizationException : Exception
    {
        public AuthorizationException() { }
    }
}
