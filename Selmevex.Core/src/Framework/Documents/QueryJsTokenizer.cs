/*
 * Splits query text into QueryJsTokens in one left-to-right pass. Runs of ordinary characters form
 * one token, which ends at whitespace or at a special character. Outside quotes, each special
 * character becomes its own one-character token. Quoted text becomes a quote token, the unescaped
 * content as a single token, and a closing quote token. Tokenize, NewToken and AddToken share the
 * builder state kept in fields, and AddToken attaches to each "/" token the text up to the next
 * slash as a possible regex body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsTokenizer
    {
        private const char SingleQuote = '\'';
        private const char DoubleQuote = '"';
        private const char EscapeCharacter = '\\';

        /// <summary>
        /// Outside quotes, each of these ends the current token and is emitted alone, so "=="
        /// yields two "=" tokens and "a.b" yields a, . and b.
        /// </summary>
        private static readonly char[] SpecialCharacters = new[]
        {
            '.', '[', ']', '(', ')', ',', EscapeCharacter, '/', '*', '+', '-', '=', '?', ':', '!', '<', '>', '|', '&'
        };

        /// <summary>
        /// The result list: Tokenize appends to it and returns this same list.
        /// </summary>
        private readonly List<QueryJsToken> tokens = new List<QueryJsToken>();

        /// <summary>
        /// Text gathered for the token being built. It starts out null, which AddToken treats the
        /// same as empty.
        /// </summary>
        private string currentToken;
        /// <summary>
        /// Source offset where currentToken began; each QueryJsToken records it.
        /// </summary>
        private int tokenStart;
        private bool inQuotes;
        /// <summary>
        /// Records which quote opened the string, so the other quote kind inside it is plain
        /// content, as in "it's".
        /// </summary>
        private char inQuoteChar;

        /// <summary>
        /// This doesn't currently deal with comments within the test.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public List<QueryJsToken> Tokenize(string text)
        {
            // Null text yields the list as it stands, which is empty for a fresh tokenizer.
            if (text == null)
            {
                return tokens;
            }

            // True when the previous character was a backslash not yet consumed by an escape
            // sequence.
            bool previousCharacterWasEscape = false;

            for (int i = 0; i < text.Length; i++)
            {
                bool addedEscapeCharacter = false;
                char c = text[i];
                if (c == SingleQuote || c == DoubleQuote)
                {
                    // A quote opens a string when outside quotes. It closes the string only if it
                    // is the same quote kind and is not escaped, so \" inside a double-quoted
                    // string stays content.
                    if (!inQuotes || (inQuoteChar == c && !previousCharacterWasEscape))
                    {
                        if (!inQuotes)
                        {
                            inQuotes = true;
                            inQuoteChar = c;
                            NewToken(c, i, text);
                        }
                        else
                        {
                            inQuotes = false;
                            // Closing flushes the gathered content as one token before the quote
                            // token, so an empty string "" gives just the two quote tokens.
                            NewToken(c, i, text);
                        }
                    }
                    else
                    {
                        AppendCharacterToQuotedToken(previousCharacterWasEscape, i, c, out addedEscapeCharacter);
                    }
                }
                else if (inQuotes)
                {
                    AppendCharacterToQuotedToken(previousCharacterWasEscape, i, c, out addedEscapeCharacter);
                }
                else if (IsSpecialCharacter(c))
                {
                    NewToken(c, i, text);
                }
                else if (IsWhiteSpaceCharacter(c))
                {
                    // Whitespace only separates tokens and is never emitted; the next token starts
                    // after it.
                    AddToken(i, text);
                    currentToken = "";
                    tokenStart = i + 1;
                }
                else
                {
                    currentToken += c;
                }

                // A backslash that itself completed an escape, such as the second one in \\, does
                // not escape the next character, so "a\\" still ends at its closing quote.
                previousCharacterWasEscape = c == EscapeCharacter && !addedEscapeCharacter;
            }

            // Flushes the trailing token. Text that ends inside an open quote still emits its
            // gathered content.
            AddToken(text.Length, text);

            return tokens;
        }

        private void AppendCharacterToQuotedToken(bool previousCharacterWasEscape, int index, char c,
            out bool addedEscapeCharacter)
        {
            if (previousCharacterWasEscape)
            {
                // The backslash was appended as ordinary content on the previous step. It is
                // dropped here and replaced by the translated character, so content a\ followed by
                // n becomes a followed by a newline.
                currentToken = currentToken.Substring(0, currentToken.Length - 1);
                currentToken += GetEscapeCharacter(index, c);
                addedEscapeCharacter = true;
            }
            else
            {
                currentToken += c;
                addedEscapeCharacter = false;
            }
        }

        /// <summary>
        /// This doesn't handle unicode characters with '\u'.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private char GetEscapeCharacter(int index, char c)
        {
            switch (c)
            {
                case 'n':
                    return '\n';
                case 'r':
                    return '\r';
                case 't':
                    return '\t';
                case SingleQuote:
                    return SingleQuote;
                case DoubleQuote:
                    return DoubleQuote;
                case EscapeCharacter:
                    return EscapeCharacter;
                default:
                    // Any other escaped character is rejected, reporting the index of the
                    // offending character.
                    throw new QueryJsException(index,
                        "Invalid escape character '" + c +
                        "'. If you are trying to use a backslash (\\) use two backslashes (\\\\).");
            }
        }

        private bool IsWhiteSpaceCharacter(char c)
        {
            return c == ' ' || c == '\t' || c == '\r' || c == '\n';
        }

        public static bool IsSpecialCharacter(char c)
        {
            // Linear scan over the SpecialCharacters array.
            return SpecialCharacters.Any(t => t == c);
        }

        private void NewToken(char c, int index, string text)
        {
            // Flushes whatever was being built, then emits the character as its own token at
            // index. AddToken at index + 1 then moves tokenStart past it for the next token.
            AddToken(index, text);
            currentToken = c.ToString(CultureInfo.InvariantCulture);
            AddToken(index + 1, text);
            currentToken = "";
        }

        private void AddToken(int index, string text)
        {
            if (!string.IsNullOrEmpty(currentToken))
            {
                // Check for a regular expression, and if it looks like one, mark the token accordingly.
                string regExCandidate = null;
                // Only a lone slash is examined. index is the offset just after it, and the
                // candidate runs to the next slash. In x.match(/ab+/g) the opening slash gets ab+,
                // and the closing one gets null because no further slash follows. A division such
                // as a/b/c also gets a candidate, b.
                if (currentToken == "/")
                {
                    var start = index; // The RE would start with at the next character after the first /.
                    if (start < text.Length)
                    {
                        var end = text.IndexOf("/", start, StringComparison.InvariantCulture);
                        if (end != -1 && end < text.Length)
                        {
                            regExCandidate = text.Substring(start, end - start);
                        }
                    }
                }

                tokens.Add(new QueryJsToken(currentToken, tokenStart, regExCandidate));
                tokenStart = index;
            }
        }

        /// <summary>
        /// Accepts only the ASCII digits 0 to 9, unlike char.IsDigit, which also accepts other
        /// Unicode digits.
        /// </summary>
        public static bool IsDigit(char c)
        {
            return c == '0' || c == '1' || c == '2' || c == '3' || c == '4' || c == '5' || c == '6' || c == '7' ||
                c == '8' ||
                c == '9';
        }
    }

    /// <summary>
    /// Holds the token's text, its start offset in the tokenized string, and, for a "/" token, the
    /// text up to the next slash (otherwise null). ToString returns the bare text, which
    /// VisitGetPropertyValue splices into output.
    /// </summary>
    public class QueryJsToken
    {
        public QueryJsToken(string text, int sourceIndex, string followingText)
        {
            Text = text;
            SourceIndex = sourceIndex;
            FollowingText = followingText;
        }

        public string Text { get; }
        public int SourceIndex { get; }
        public string FollowingText { get; }

        public override string ToString()
        {
            return Text;
        }
    }
}
