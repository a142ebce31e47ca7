/*
 * Formats a message body can take: plain text, code or Markdown.
 */
namespace Jalvotec.Core
{
    public enum MessageType
    {
        Text, Code, Markdown
    }
}
