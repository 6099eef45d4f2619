/*
 * Defines a message-less exception that is created only through its parameterless constructor.
 */
using System;

namespace VELTETRA.Common
{
    public class CantResolveException : Exception
    {
        public CantResolveException() { }
    }
}
