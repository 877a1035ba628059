using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    /// <summary>
    /// Answered by HttpServer as an HTTP error with this status code and error name.
    /// </summary>
    public class HttpErrorException : Exception
    {
        public int StatusCode { get; }
        public string ErrorName { get; }

        public HttpErrorException(int statusCode, string errorName, string message) : base(message)
        {
            StatusCode = statusCode;
            ErrorName = errorName;
        }
    }
}
