/*
 * Holds one token from the query source: its text, the index where it starts, and the text that
 * follows it; ToString returns only the token text, so tokens format as themselves.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsToken
    {
        public QueryJsToken(string text, int sourceIndex, string followingText)
        {
            this.text = text;
            this.sourceIndex = sourceIndex;
            this.followingText = followingText;
        }

        public string Text { get { return text; } }
        public int SourceIndex { get { return sourceIndex; } }
        public string FollowingText { get { return followingText; } }

        public override string ToString()
        {
            return text;
        }

        private readonly string text;
        private readonly int sourceIndex;
        private readonly string followingText;
    }
}
