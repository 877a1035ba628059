/*
 * An HttpErrorException fixed to status 400 and error name "InvalidRequest", with the caller's
 * message.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class InvalidRequestException : HttpErrorException
    {
        public InvalidRequestException(string message) : base(400, "InvalidRequest", message)
        {
        }
    }
}
