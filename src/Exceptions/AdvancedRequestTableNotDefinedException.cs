/*
 * A catch of AdvancedRequestException also takes this one; it carries only its message.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class AdvancedRequestTableNotDefinedException : AdvancedRequestException
    {
        public AdvancedRequestTableNotDefinedException(string message) : base(message)
        {
        }
    }
}
