/*
 * Holds layout output as plain data. Each LayoutPage keeps an ordered list of DrawOp primitives,
 * and a LayoutDocument groups those pages with a title and a flag for substituted characters.
 */
using System.Collections.Generic;

namespace BrataDex.Rendering
{
    /// <summary>A simple drawing primitive: text, a horizontal rule or a filled rectangle.</summary>
    internal sealed class DrawOp
    {
        /// <summary>
        /// The constructor is private so that every op comes from one of the factories. Each
        /// factory sets only the fields its kind uses; the rest stay 0 or null.
        /// </summary>
        private DrawOp()
        {
        }

        public DrawOpKind Kind { get; private set; }
        public float X { get; private set; }
        /// <summary>
        /// Its meaning depends on Kind: the text baseline, the vertical position of a rule, or the
        /// top edge of a fill.
        /// </summary>
        public float Y { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        public float Size { get; private set; }   // text size, or line width for a rule
        public float Gray { get; private set; }
        public LayoutFont Font { get; private set; }
        public string Text { get; private set; }

        public static DrawOp ForText(float x, float baseline, LayoutFont font, float size, float gray, string text)
        {
            // Text is never null, since a null argument becomes empty and rules and fills get an
            // empty string, so consumers can read it whatever the kind.
            return new DrawOp { Kind = DrawOpKind.Text, X = x, Y = baseline, Font = font, Size = size, Gray = gray, Text = text ?? string.Empty };
        }

        public static DrawOp ForRule(float x, float y, float width, float lineWidth, float gray)
        {
            return new DrawOp { Kind = DrawOpKind.Rule, X = x, Y = y, Width = width, Size = lineWidth, Gray = gray, Text = string.Empty };
        }

        public static DrawOp ForFill(float x, float top, float width, float height, float gray)
        {
            return new DrawOp { Kind = DrawOpKind.Fill, X = x, Y = top, Width = width, Height = height, Gray = gray, Text = string.Empty };
        }
    }

    internal sealed class LayoutPage
    {
        public LayoutPage()
        {
            Ops = new List<DrawOp>();
        }

        public IList<DrawOp> Ops { get; private set; }
    }

    /// <summary>A pure layout-to-op-list result.</summary>
    internal sealed class LayoutDocument
    {
        public const float PageWidth = 595f;   // A4, 210 mm
        public const float PageHeight = 842f;  // A4, 297 mm

        /// <summary>
        /// A null title or null page list is replaced by an empty string or empty list, so Title
        /// and Pages are never null.
        /// </summary>
        public LayoutDocument(string title, IList<LayoutPage> pages, bool hasSubstitutedCharacters)
        {
            Title = title ?? string.Empty;
            Pages = pages ?? new List<LayoutPage>();
            HasSubstitutedCharacters = hasSubstitutedCharacters;
        }

        public string Title { get; private set; }
        public IList<LayoutPage> Pages { get; private set; }
        public bool HasSubstitutedCharacters { get; private set; }
    }
}
