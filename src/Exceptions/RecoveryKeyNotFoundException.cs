/*
 * Exception holding just the message passed to its constructor.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class RecoveryKeyNotFoundException : Exception
    {
        public RecoveryKeyNotFoundException(string message) : base(message)
        {
        }
    }
}
