/*
 * Base for HTTP handlers that produce their own output: subclasses receive only the context and
 * uploaded files.
 */
using FENREVIA.Framework.Backend.Exceptions;
using HttpMultipartParser;
using SuperSocket.Channel;
using System.Text.Json;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
	public abstract class RawHttpRequestHandler : RequestHandler, IHttpRequestHandler
	{
		public virtual async Task<object> HandleRequest(RequestHandlerContext rhContext, object request, Dictionary<string, FilePart> files)
		{
			await HandleRequest(rhContext, files);
			// Thrown on every call, even after success, so this path never returns a response
			// object.
			throw new RawHttpRequestHandlerException();
		}
		public abstract Task HandleRequest(RequestHandlerContext rhContext, Dictionary<string, FilePart> files);
	}
}
