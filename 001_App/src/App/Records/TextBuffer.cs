using App.Text;

namespace App.Records
{
    /// <summary>
    /// Holds text handed over at startup until a recognised command takes it.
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

        internal bool TryConsume(string command)
        {
            if (!HasText || (command != ResourceStrings.CachedString143() && command != ResourceStrings.CachedString144() && command != ResourceStrings.CachedString145()))
                return false;

            // One of the accepted commands leaves the text in place, so it can be consumed again.
            if (command != ResourceStrings.CachedString145())
                Text = null;
            return true;
        }

        internal void Clear()
        {
            Text = null;
        }
    }
}
