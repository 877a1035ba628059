/*
 * Marker interface selecting the handlers that HttpMessageHandler registers.
 */
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using HttpMultipartParser;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
    public interface IHttpRequestHandler: IRequestHandler
    {
    }
}
