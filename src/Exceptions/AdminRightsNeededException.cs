/*
 * Exception whose message is always "Admin rights needed"; it takes no arguments.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class AdminRightsNeededException : Exception
    {
        public AdminRightsNeededException() : base("Admin rights needed")
        {
        }
    }
}
