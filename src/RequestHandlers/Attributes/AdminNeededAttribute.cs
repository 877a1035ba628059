/*
 * Request condition that rejects a caller lacking a session or user, holding an expired session,
 * or flagged admin neither on the user nor on its profile, checked in that order.
 */
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Models;
using System;

namespace FENREVIA.Framework.Backend.RequestHandlers.Attributes
{
	public class AdminNeededAttribute : RequestHandlerConditionAttribute
	{
		public override void Verify(RequestHandlerContext context)
		{
			if (context.UserSession == null || context.UserSession.User == null)
				throw new NotAuthenticatedException();
			if (context.UserSession.ExpirationDate < DateTime.UtcNow)
				throw new ExpiredTokenException();
			User user = context.UserSession.User;
			if (!user.IsAdmin && user.Profile?.IsAdmin != true)
				throw new AdminRightsNeededException();
		}
	}
}
