namespace Jalvotec.Core
{
    /// <summary>
    /// Someone or something a message may mention: a dialog's account or a forum.
    /// </summary>
    public class Mention
    {
        public Mention(string id, string name, Color nameColor, bool isDialog, string icon, Color iconColor)
        {
            Id = id;
            Name = name;
            NameColor = nameColor;
            IsDialog = isDialog;
            Icon = icon;
            IconColor = iconColor;
        }

        public string Id { get; }
        public string Name { get; }
        public Color NameColor { get; }
        public bool IsDialog { get; }
        public string Icon { get; }
        public Color IconColor { get; }
    }

    /// <summary>
    /// A completion for the mention being typed; the highlight marks the typed part within the
    /// name.
    /// </summary>
    public class MentionSuggestionInfo
    {
        public MentionSuggestionInfo(Mention mention, int highlightStart, int highlightEnd)
        {
            Mention = mention;
            HighlightStart = highlightStart;
            HighlightEnd = highlightEnd;
        }

        public Mention Mention { get; }
        public int HighlightStart { get; }
        public int HighlightEnd { get; }
    }

    /// <summary>
    /// One step of an upload started from the chat in Context.
    /// </summary>
    public class UploadStatusArgs
    {
        public UploadStatusArgs(object context, UploadStatus status, double progress, string url = null)
        {
            Context = context;
            Status = status;
            Progress = progress;
            Url = url;
        }

        public object Context { get; }
        public UploadStatus Status { get; }
        public double Progress { get; }
        public string Url { get; }
    }

    /// <summary>
    /// The unread total over the roster and the strongest colour among its items.
    /// </summary>
    public class UnreadCountInfo
    {
        public UnreadCountInfo(long count, NotificationColor color)
        {
            Count = count;
            Color = color;
        }

        public long Count { get; }
        public NotificationColor Color { get; }
    }
}
