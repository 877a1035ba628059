/*
 * Exception with only the given message and no extra data.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class TokenNotFoundException : Exception
    {
        public TokenNotFoundException(string message) : base(message)
        {
        }
    }
}
