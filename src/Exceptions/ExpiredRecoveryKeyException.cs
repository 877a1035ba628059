/*
 * Plain exception: the caller's message is its only content.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class ExpiredRecoveryKeyException : Exception
    {
        public ExpiredRecoveryKeyException(string message) : base(message)
        {
        }
    }
}
