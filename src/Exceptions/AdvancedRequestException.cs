/*
 * Base of the column and table not-defined exceptions; it holds only a message.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class AdvancedRequestException : Exception
    {
        public AdvancedRequestException(string message) : base(message)
        {
        }
    }
}
