// Stand-in for the LogiPrint.SDK package, which is not served. It holds only what the framework calls:
// a QuestPDF document that lays each element out as one page holding its text.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace LogiPrint.SDK.QuestDocument;

/// <summary>
/// The content of one page.
/// </summary>
public class QuestPageElement
{
    public string Text { get; set; } = "";
}

public class QuestDocument : IDocument
{
    private readonly QuestPageElement[] _pages;

    private QuestDocument(QuestPageElement[] pages)
    {
        _pages = pages;
    }

    public static QuestDocument Create(IEnumerable<QuestPageElement> pages) => new(pages.ToArray());

    public void Compose(IDocumentContainer container)
    {
        foreach (var element in _pages)
        {
            container.Page(page =>
            {
                page.Margin(40);
                page.Content().Text(element.Text);
            });
        }
    }
}
