using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A link with the text shown for it, as made by the query function hyperlink(link, text).
    /// As linking text it reads as its display text.
    /// </summary>
    [Serializable]
    public sealed class Hyperlink : LinkingText
    {
        /// <param name="link">The address the link points to.</param>
        /// <param name="text">The text shown; the address is shown when this is empty.</param>
        /// <param name="target">Where the link opens, e.g. a window name; empty for the default.</param>
        public Hyperlink(string link, string text, string target)
        {
            Link = link ?? string.Empty;
            Text = text ?? string.Empty;
            Target = target ?? string.Empty;
        }

        public string Link { get; }

        public string Text { get; }

        public string Target { get; }

        public override string ToString()
        {
            return Text.Length > 0 ? Text : Link;
        }

        public override bool Equals(LinkingText other)
        {
            return other is Hyperlink hyperlink
                   && Link == hyperlink.Link
                   && Text == hyperlink.Text
                   && Target == hyperlink.Target;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LinkingText);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Link) ^ StringComparer.Ordinal.GetHashCode(Text);
        }
    }
}
