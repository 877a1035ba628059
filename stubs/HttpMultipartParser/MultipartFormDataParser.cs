// Stand-in for the HttpMultipartParser package, which is not served. It holds only what the framework
// calls and hands the parsing on to MultipartReader of Microsoft.AspNetCore.WebUtilities.
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace HttpMultipartParser;

/// <summary>
/// One file sent in a multipart form: the form field's name, the file's name and its content.
/// </summary>
public class FilePart
{
    public string Name { get; }
    public string FileName { get; }
    public Stream Data { get; }

    public FilePart(string name, string fileName, Stream data)
    {
        Name = name;
        FileName = fileName;
        Data = data;
    }
}

public class MultipartFormDataParser
{
    private readonly Dictionary<string, string> _parameters = new();

    public List<FilePart> Files { get; } = new();

    /// <summary>
    /// Reads the whole body. The boundary is taken from the body's first line ("--boundary"); a body
    /// that does not start with one gives a form without parameters or files.
    /// </summary>
    public static async Task<MultipartFormDataParser> ParseAsync(Stream stream)
    {
        var parser = new MultipartFormDataParser();
        var body = new MemoryStream();
        await stream.CopyToAsync(body);

        var content = body.GetBuffer().AsSpan(0, (int)body.Length);
        var lineEnd = content.IndexOf((byte)'\n');
        var firstLine = Encoding.UTF8.GetString(lineEnd < 0 ? content : content[..lineEnd]).TrimEnd('\r');
        if (!firstLine.StartsWith("--") || firstLine.Length <= 2)
            return parser;

        body.Position = 0;
        var reader = new MultipartReader(firstLine[2..], body);
        MultipartSection? section;
        while ((section = await reader.ReadNextSectionAsync()) != null)
        {
            if (section.AsFileSection() is { } fileSection)
            {
                var data = new MemoryStream();
                await fileSection.FileStream!.CopyToAsync(data);
                data.Position = 0;
                parser.Files.Add(new FilePart(fileSection.Name, fileSection.FileName, data));
            }
            else if (section.AsFormDataSection() is { } formSection)
            {
                parser._parameters[formSection.Name] = await formSection.GetValueAsync();
            }
        }
        return parser;
    }

    public bool HasParameter(string name) => _parameters.ContainsKey(name);

    public string GetParameterValue(string name) => _parameters[name];
}
