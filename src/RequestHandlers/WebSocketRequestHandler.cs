/*
 * Bridges the untyped RequestHandler entry point to a typed one: the object overload throws
 * InvalidRequestException when the request is null or not a TReq, otherwise forwards it to the
 * abstract typed HandleRequest. The uploaded files dictionary is not passed on.
 */
namespace FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.Exceptions;

public abstract class WebSocketRequestHandler<TReq, TRes> : RequestHandler<TReq, TRes>, IWebSocketRequestHandler
    where TReq : class
    where TRes : class
{
    public override async Task<object> HandleRequest(RequestHandlerContext rhContext, object request, Dictionary<string, HttpMultipartParser.FilePart> files)
    {
        if (request is not TReq webSocketRequest)
            throw new InvalidRequestException("Invalid request");

        return await HandleRequest(rhContext, webSocketRequest);

    }

    public abstract Task<TRes> HandleRequest(RequestHandlerContext rhContext, TReq request);
}
