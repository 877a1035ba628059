/*
 * Plain exception whose only content is the message passed in.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class InvalidRecoveryKeyException : Exception
    {
        public InvalidRecoveryKeyException(string message) : base(message)
        {
        }
    }
}
