/*
 * Exception carrying a numeric Status, which MessageHandler copies into the RequestError sent back
 * to the caller.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class RequestHandlerConditionException : Exception
    {
        public int Status { get; }

        public RequestHandlerConditionException(int status, string message, Exception context) : base(message, context)
        {
            Status = status;
        }
    }
}
