// Stand-in for MariGold.HtmlParser's node (an HTML parser no registry serves): one opening tag
// and its attributes, as HtmlTextParser walks them.
using System;
using System.Collections.Generic;

namespace MariGold.HtmlParser
{
    /// <summary>
    /// An opening tag with its attributes (names compared without case).
    /// </summary>
    public class HtmlNode
    {
        internal HtmlNode(string text, Dictionary<string, string> attributes)
        {
            Text = text;
            Attributes = attributes;
        }

        public Dictionary<string, string> Attributes { get; }

        /// <summary>
        /// The text between the tag's brackets, e.g. "!DOCTYPE html" or "div id=\"a\"".
        /// </summary>
        internal string Text { get; }

        /// <summary>
        /// True when the tag's text begins with the given words, e.g. "div" or "!DOCTYPE html" (case ignored).
        /// </summary>
        internal bool Matches(string tag)
        {
            return Text.StartsWith(tag, StringComparison.OrdinalIgnoreCase)
                && (Text.Length == tag.Length || char.IsWhiteSpace(Text[tag.Length]) || Text[tag.Length] == '/');
        }
    }
}
