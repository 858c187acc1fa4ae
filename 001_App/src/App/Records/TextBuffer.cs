using App.Text;

namespace App.Records
{
    /// <summary>
    /// Holds text handed over at startup until the page reports a recognised status for it.
    /// </summary>
    sealed class TextBuffer
    {
        internal string Text { get; private set; }
        internal bool IsImport { get; private set; }
        internal bool HasText { get { return Text != null; } }

        internal TextBuffer(string content)
        {
            Text = content;
            IsImport = content != null;
        }

        internal bool TryConsume(string status)
        {
            if (!HasText || (status != ResourceStrings.CachedString143() && status != ResourceStrings.CachedString144() && status != ResourceStrings.CachedString145()))
                return false;

            // One of the accepted statuses leaves the text in place, so it can be consumed again.
            if (status != ResourceStrings.CachedString145())
                Text = null;
            return true;
        }

        internal void Clear()
        {
            Text = null;
        }
    }
}
