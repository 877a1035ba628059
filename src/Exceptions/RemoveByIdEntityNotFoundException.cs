/*
 * Exception holding only its message; it adds no members of its own.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class RemoveByIdEntityNotFoundException : Exception
    {
        public RemoveByIdEntityNotFoundException(string message) : base(message)
        {
        }
    }
}
