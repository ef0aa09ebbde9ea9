namespace BrivoZa;

/// <summary>
/// One news entry from the server's /news.
/// </summary>
public class NewsItem
{
    public string Date { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}
