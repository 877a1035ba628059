/*
 * Request condition that checks each permission named in the attribute against the session's user
 * and profile permission lists, and reports all missing ones together.
 */
using FENREVIA.Framework.Backend.Exceptions;
using System;
using System.Collections.Generic;

namespace FENREVIA.Framework.Backend.RequestHandlers.Attributes
{
	public class PermissionsNeededAttribute : RequestHandlerConditionAttribute
	{
		private string[] _Permissions { get; set; }

		public PermissionsNeededAttribute(params string[] permissions)
		{
			_Permissions = permissions;
		}

		public override void Verify(RequestHandlerContext context)
		{
			string[] userPermissions = context.UserSession?.UserPermissions ?? Array.Empty<string>();
			string[] profilePermissions = context.UserSession?.ProfilePermissions ?? Array.Empty<string>();
			List<string> notHaving = new List<string>();
			foreach (string required in _Permissions)
			{
				// Either list satisfies a permission, matched exactly and case-sensitively;
				// required [a, b] with user [a] and an empty profile list throws listing only b.
				if (Array.IndexOf(userPermissions, required) < 0 && Array.IndexOf(profilePermissions, required) < 0)
					notHaving.Add(required);
			}
			if (notHaving.Count > 0)
				throw new UnauthorizedException(notHaving);
		}
	}
}
