/*
 * Plain exception; the constructor's message is all it holds.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class RequestHandlerException : Exception
    {
        public RequestHandlerException(string message) : base(message)
        {
        }
    }
}
