/*
 * Plain exception carrying only the message it is given.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class InvalidTokenException : Exception
    {
        public InvalidTokenException(string message) : base(message)
        {
        }
    }
}
