using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using HttpMultipartParser;
using SuperSocket.Channel;
using System.Reflection;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
	/// <summary>
	/// A handler's name and its conditions are fixed once, when it is constructed.
	/// </summary>
	public class RequestHandler : IRequestHandler
	{
		/// <summary>
		/// The name of the action.<br />
		/// This name is used to create an API endpoint URL.<br />
		/// For example: ```/api/action/{name}```<br />
		/// If unspecified, the name of the class minus the <i>RequestHandler</i> suffix will be used as the name.<br />
		/// In the latter case, the class name should end with <i>RequestHandler</i>.<br />
		/// If this name contains slashes (such as ```my/name```),<br />
		/// The endpoint URL will become ```/api/action/{first part of the name}/{second part of the name}```.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The conditions applied to this request handler.
		/// This serves as a way to create transactional behaviours for specific request handlers based on a declarative approach
		/// </summary>
		public RequestHandlerConditionAttribute[] Conditions { get; set; }

		/// <summary>
		/// The type of the JSON request, or null if not POST.
		/// </summary>
		public Type RequestType { get; set; }

		/// <summary>
		/// The type of the JSON response, or null if not POST.
		/// </summary>
		public Type ResponseType { get; set; }

		/// <summary>
		/// Returns the name for the specified Request Handler Type.
		/// This is either the value of the attribute, or the class name minus the "RequestHandler" suffix.
		/// </summary>
		private string GetName()
		{
			// If the name of the attribute has been defined, return that
			var name = GetType().GetCustomAttribute<RequestHandlerNameAttribute>()?.Name;
			// A blank attribute name counts as unset and falls through to the class-name rule.
			if (!string.IsNullOrWhiteSpace(name))
				return name;

			// Check that the class name ends with "RequestHandler"
			var clsName = GetType().Name;
			// Without a name attribute, the class name must end in RequestHandler, e.g.
			// GetPeppolParticipantInfoRequestHandler becomes GetPeppolParticipantInfo.
			if (!clsName.EndsWith("RequestHandler"))
				throw new RequestHandlerException($"RequestHandler class names must end with 'RequestHandler' ({clsName})");

			// Remove the "RequestHandler" suffix
			var declaredName = clsName[..^"RequestHandler".Length];
			// A class named exactly RequestHandler leaves an empty name, so the non-generic base
			// cannot be instantiated on its own.
			if (declaredName.Length == 0)
				throw new RequestHandlerException($"RequestHandler names must be at least 1 character long ({clsName})");
			return declaredName;
		}

		/// <summary>
		/// Creates a new RequestHandler object.
		/// </summary>
		public RequestHandler()
		{
			// GetType() returns the concrete subclass, so the name and conditions come from the
			// derived class even though this runs in the base constructor.
			Name = GetName();
			// Condition attributes declared on base classes are included as well.
			Conditions = GetType().GetCustomAttributes<RequestHandlerConditionAttribute>(true)?.ToArray();
			// Untyped handlers keep these null. The generic subclass constructor runs after this
			// one and overwrites both.
			RequestType = null;
			ResponseType = null;
		}

		/// <summary>
		/// Gets the response object for the specified JSON request object.
		/// </summary>
		/// <param name="rhContext">The request handler context.</param>
		/// <param name="request">The JSON request object.</param>
		/// <param name="files">The files sent along with the request, if applicable.</param>
		public virtual async Task<object> HandleRequest(RequestHandlerContext rhContext, object request, Dictionary<string, FilePart> files)
		{
			// Method should be overriden
			throw new RequestHandlerException($"RequestHandler '{Name}' does not handle requests");
		}
	}

	public class RequestHandler<TReq, TRes> : RequestHandler where TReq : class where TRes : class
	{
		/// <summary>
		/// Creates a new RequestHandler object with typed JSON request and response.
		/// </summary>
		public RequestHandler()
		{
			// This runs after the base constructor, so these values replace the nulls it set.
			RequestType = typeof(TReq);
			ResponseType = typeof(TRes);
		}
	}
}
