/*
 * A catch of AdvancedRequestException also takes this; it carries only the given message.
 */
using System;

namespace FENREVIA.Framework.Backend.Exceptions
{
    public class AdvancedRequestColumnNotDefinedException : AdvancedRequestException
    {
        public AdvancedRequestColumnNotDefinedException(string message) : base(message)
        {
        }
    }
}
