/*
 * Marker interface selecting the handlers WebSocketMessageHandler registers; it adds no members.
 */
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using HttpMultipartParser;
using Microsoft.EntityFrameworkCore;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
    public interface IWebSocketRequestHandler: IRequestHandler
    {
    }
}
