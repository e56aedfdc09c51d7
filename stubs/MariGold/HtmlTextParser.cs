// Stand-in for MariGold.HtmlParser's parser (an HTML parser no registry serves): a small walker
// over the opening tags of an HTML text and their attributes, with the members OnboardingLogic calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace MariGold.HtmlParser
{
    /// <summary>
    /// Walks the opening tags of an HTML text in document order; closing tags, comments, text and
    /// the contents of script and style are passed over.
    /// </summary>
    public class HtmlTextParser
    {
        private static readonly string[] m_RawTextTags = { "script", "style", "textarea", "title" };

        private readonly string m_Html;
        private int m_Position;

        public HtmlTextParser(string html)
        {
            m_Html = html;
        }

        /// <summary>
        /// The tag the walk stands on; null before the first tag and after the last.
        /// </summary>
        public HtmlNode Current { get; private set; }

        /// <summary>
        /// Walks from the start to the first tag whose text begins with the given words, e.g. "div"
        /// or "!DOCTYPE html"; when no tag does, the next Traverse starts again at the beginning.
        /// </summary>
        public bool FindFirst(string tag)
        {
            m_Position = 0;
            while (Traverse())
            {
                if (Current.Matches(tag))
                {
                    return true;
                }
            }
            m_Position = 0;
            return false;
        }

        /// <summary>
        /// Moves to the next tag; false, with no current tag, at the end of the text.
        /// </summary>
        public bool Traverse()
        {
            Current = ReadNextTag();
            return Current != null;
        }

        private HtmlNode ReadNextTag()
        {
            while (true)
            {
                var start = m_Html.IndexOf('<', m_Position);
                if (start < 0 || start + 1 >= m_Html.Length)
                {
                    m_Position = m_Html.Length;
                    return null;
                }

                if (string.CompareOrdinal(m_Html, start, "<!--", 0, 4) == 0)
                {
                    var commentEnd = m_Html.IndexOf("-->", start + 4, StringComparison.Ordinal);
                    m_Position = commentEnd < 0 ? m_Html.Length : commentEnd + 3;
                }
                else if (m_Html[start + 1] == '/')
                {
                    var closingEnd = m_Html.IndexOf('>', start);
                    m_Position = closingEnd < 0 ? m_Html.Length : closingEnd + 1;
                }
                else if (m_Html[start + 1] == '!' || m_Html[start + 1] == '?' || char.IsLetter(m_Html[start + 1]))
                {
                    return ReadTag(start + 1);
                }
                else
                {
                    // A '<' in text.
                    m_Position = start + 1;
                }
            }
        }

        /// <summary>
        /// Reads the tag whose name begins at the position, and moves past it (and past the text
        /// of a script or style).
        /// </summary>
        private HtmlNode ReadTag(int position)
        {
            var textStart = position;
            while (position < m_Html.Length && !char.IsWhiteSpace(m_Html[position]) && m_Html[position] != '>' && m_Html[position] != '/')
            {
                position++;
            }
            var name = m_Html.Substring(textStart, position - textStart);

            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (position < m_Html.Length && m_Html[position] != '>')
            {
                if (char.IsWhiteSpace(m_Html[position]) || m_Html[position] == '/' || m_Html[position] == '?')
                {
                    position++;
                    continue;
                }

                var attributeStart = position;
                while (position < m_Html.Length && !char.IsWhiteSpace(m_Html[position]) && m_Html[position] != '=' && m_Html[position] != '>' && m_Html[position] != '/')
                {
                    position++;
                }
                var attribute = m_Html.Substring(attributeStart, position - attributeStart);

                var value = string.Empty;
                position = SkipWhiteSpace(position);
                if (position < m_Html.Length && m_Html[position] == '=')
                {
                    position = SkipWhiteSpace(position + 1);
                    if (position < m_Html.Length && (m_Html[position] == '"' || m_Html[position] == '\''))
                    {
                        var valueEnd = m_Html.IndexOf(m_Html[position], position + 1);
                        if (valueEnd < 0)
                        {
                            valueEnd = m_Html.Length;
                        }
                        value = m_Html.Substring(position + 1, valueEnd - position - 1);
                        position = Math.Min(valueEnd + 1, m_Html.Length);
                    }
                    else
                    {
                        var valueStart = position;
                        while (position < m_Html.Length && !char.IsWhiteSpace(m_Html[position]) && m_Html[position] != '>')
                        {
                            position++;
                        }
                        value = m_Html.Substring(valueStart, position - valueStart);
                    }
                }

                // As in HTML, the first of two attributes with one name counts.
                if (attribute.Length > 0 && !attributes.ContainsKey(attribute))
                {
                    attributes.Add(attribute, WebUtility.HtmlDecode(value));
                }
            }

            var node = new HtmlNode(m_Html.Substring(textStart, position - textStart), attributes);
            m_Position = Math.Min(position + 1, m_Html.Length);

            if (m_RawTextTags.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                var rawTextEnd = m_Html.IndexOf("</" + name, m_Position, StringComparison.OrdinalIgnoreCase);
                if (rawTextEnd >= 0)
                {
                    m_Position = rawTextEnd;
                }
            }
            return node;
        }

        private int SkipWhiteSpace(int position)
        {
            while (position < m_Html.Length && char.IsWhiteSpace(m_Html[position]))
            {
                position++;
            }
            return position;
        }
    }
}
