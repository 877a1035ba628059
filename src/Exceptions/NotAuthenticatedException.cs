/*
 * Exception taking no arguments; its message always says no user is signed in.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class NotAuthenticatedException : Exception
    {
        public NotAuthenticatedException() : base("Authentication needed: no user is signed in")
        {
        }
    }
}
