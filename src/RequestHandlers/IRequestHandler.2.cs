using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using HttpMultipartParser;

namespace FENREVIA.Framework.Backend.RequestHandlers;
public interface IRequestHandler
{
    public string Name { get; set; }
    public RequestHandlerConditionAttribute[] Conditions { get; set; }

    /// <summary>
    /// C# Type for incoming DTO. Each request sent must be JSON compatible with this DTO.
    /// </summary>
    public Type RequestType { get; set; }
    /// <summary>
    /// C# Type for outgoing DTO. Each response sent will be a JSON serialization of this DTO.
    /// </summary>
    public Type ResponseType { get; set; }
    public Task<object?> HandleRequest(RequestHandlerContext rhContext, object request, Dictionary<string, FilePart> files);
}
