/*
 * Turns an HTML mail body into plain text with MimeKit's tokenizer and keeps character data with
 * references decoded. It drops everything inside script, style and head, turns block tags into
 * line breaks and turns table cells into spaces. The output is limited to 200,000 characters, with
 * a notice appended when the text is cut.
 */
using System.Text;
using MimeKit.Text;

namespace FlowDesk.Infrastructure.Mail;

public static class MailBodyText
{
    public static string FromHtml(string html)
    {
        using var reader = new StringReader(html);
        var tokenizer = new HtmlTokenizer(reader) { DecodeCharacterReferences = true };
        var result = new StringBuilder();
        string? hidden = null;
        // Reading stops once the text passes 200,000 characters, so the last data token may
        // overshoot before the final cut.
        while (tokenizer.ReadNextToken(out var token) && result.Length <= 200_000)
        {
            if (token is HtmlTagToken tag)
            {
                var name = tag.Name.ToLowerInvariant();
                if (hidden is not null)
                {
                    // While inside a hidden element, every token is skipped until the end tag of
                    // the same name appears.
                    if (tag.IsEndTag && name == hidden) hidden = null;
                    continue;
                }
                if (!tag.IsEndTag && name is "script" or "style" or "head")
                {
                    hidden = name;
                    continue;
                }
                if (name is "br" or "tr" or "li" or "h1" or "h2" or "h3" or "p" or "div" or "blockquote")
                {
                    // A line break is added only when the text does not already end with one, so
                    // nested blocks do not pile up empty lines.
                    if (result.Length > 0 && result[^1] != '\n') result.AppendLine();
                }
                else if (name is "td" or "th")
                {
                    result.Append(' ');
                }
            }
            else if (hidden is null && token is HtmlDataToken { Kind: HtmlTokenKind.Data } data)
            {
                result.Append(data.Data);
            }
        }
        var text = result.ToString().Trim();
        return text.Length <= 200_000 ? text : text[..200_000] + "\n\n[본문이 길어 일부만 표시합니다.]";
    }
}
