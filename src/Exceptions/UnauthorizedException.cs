/*
 * Joins the names into the message: ["read", "write"] gives "Missing permissions: read, write"; an
 * empty list leaves nothing after the colon.
 */
using System;
using System.Collections.Generic;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(IEnumerable<string> missingPermissions)
            : base("Missing permissions: " + string.Join(", ", missingPermissions))
        {
        }
    }
}
