/*
 * Exception with no members of its own beyond the given message.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class InvalidTypeException : Exception
    {
        public InvalidTypeException(string message) : base(message)
        {
        }
    }
}
