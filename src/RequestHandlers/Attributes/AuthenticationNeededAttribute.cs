/*
 * Request condition requiring a session; an expired one is passed to AuthService.Logout before
 * ExpiredTokenException is thrown, while a session without a user still passes.
 */
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Services;
using System;

namespace FENREVIA.Framework.Backend.RequestHandlers.Attributes
{
	public class AuthenticationNeededAttribute : RequestHandlerConditionAttribute
	{
		public override void Verify(RequestHandlerContext rhContext)
		{
			if (rhContext.UserSession == null)
			{
				throw new NotAuthenticatedException();
			}
			if (rhContext.UserSession.ExpirationDate < DateTime.UtcNow)
			{
				AuthService.Logout(rhContext);
				throw new ExpiredTokenException();
			}
		}
	}
}
