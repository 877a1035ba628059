/*
 * Typed base for HTTP handlers: the untyped entry point casts the request to TReq and forwards it,
 * with the uploaded files, to the typed overload that subclasses implement.
 */
using HttpMultipartParser;
using FENREVIA.Framework.Backend.Exceptions;
using SuperSocket.Channel;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
	public abstract class HttpRequestHandler<TReq, TRes> : RequestHandler<TReq, TRes>, IHttpRequestHandler where TReq : class where TRes : class
	{
		public virtual async Task<object> HandleRequest(RequestHandlerContext rhContext, object request, Dictionary<string, FilePart> files)
		{
			var httpRequest = request as TReq;
			// The as-cast gives null for a null request and for a wrong type alike, so both are
			// rejected.
			if (httpRequest == null)
				throw new InvalidRequestException("Invalid request");
			return await HandleRequest(rhContext, httpRequest, files);
		}
		public abstract Task<TRes> HandleRequest(RequestHandlerContext rhContext, TReq request, Dictionary<string, FilePart> files);
	}
}
