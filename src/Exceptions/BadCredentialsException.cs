/*
 * Exception carrying only the caller's message, with no extra fields.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class BadCredentialsException : Exception
    {
        public BadCredentialsException(string message) : base(message)
        {
        }
    }
}
