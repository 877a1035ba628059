/*
 * No-argument exception whose fixed message says the handler already wrote the HTTP response.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class RawHttpRequestHandlerException : Exception
    {
        public RawHttpRequestHandlerException() : base("The request handler wrote its own HTTP response")
        {
        }
    }
}
