/*
 * Exception with the default message "Token has expired", or the caller's message when one is
 * given.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class ExpiredTokenException : Exception
    {
        public ExpiredTokenException() : base("Token has expired")
        {
        }

        public ExpiredTokenException(string message) : base(message)
        {
        }
    }
}
