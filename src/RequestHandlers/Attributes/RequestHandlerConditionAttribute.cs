/*
 * Base condition attribute; its Verify accepts every request unless overridden.
 */
using System;

namespace FENREVIA.Framework.Backend.RequestHandlers.Attributes
{
	public class RequestHandlerConditionAttribute : Attribute
	{
		public virtual void Verify(RequestHandlerContext context)
		{

		}
	}
}
