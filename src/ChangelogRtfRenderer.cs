/*
 * Converts a Markdown string into a complete RTF document for a RichTextBox. Markdig parses the
 * text with its advanced extensions, then the block tree is walked and each block kind is sent to
 * a writer that appends RTF control words to one shared StringBuilder. Inline content always goes
 * through RenderInlines/RenderInline, and every piece of source text is passed through
 * AppendEscaped. WriteHeader must run before any content and WriteFooter after it, because the
 * footer closes the group the header opens. Quotes, code blocks, lists and rules end with \pard so
 * their indents and borders do not carry into later paragraphs.
 */
using System.Text;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.Emoji;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.Tables;
using Markdig.Helpers;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace LomoType
{
    /// <summary>
    /// Renders Markdown to RTF for display in a RichTextBox.
    /// </summary>
    public static class ChangelogRtfRenderer
    {
        // Font indices
        const int FontBody = 0;
        /// <summary>
        /// These indices must match the order of the font table entries written in WriteHeader.
        /// </summary>
        const int FontCode = 1;
        /// <summary>
        /// RTF \fs takes half-points, so 18 gives 9pt text.
        /// </summary>
        const int FontSizeHalfPts = 18; // 9pt at 96 DPI ≈ 12px

        public static string Render(string markdown)
        {
            // Null or empty input still yields a parseable document made of just the header and
            // footer.
            if (string.IsNullOrEmpty(markdown))
                return EmptyRtf();

            var pipeline = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .Build();

            var doc = Markdown.Parse(markdown, pipeline);
            var sb = new StringBuilder();
            WriteHeader(sb);
            RenderBlocks(sb, doc);
            WriteFooter(sb);
            return sb.ToString();
        }

        static string EmptyRtf()
        {
            var sb = new StringBuilder();
            WriteHeader(sb);
            WriteFooter(sb);
            return sb.ToString();
        }

        // ── RTF header / footer ──

        static void WriteHeader(StringBuilder sb)
        {
            // \deff0 makes font 0, the body font, the document default.
            sb.Append("{\\rtf1\\ansi\\deff0\n");
            sb.Append("{\\fonttbl");
            sb.Append("{\\f").Append(FontBody).Append(" ").Append(UiTheme.BaseFontFamily).Append(";}");
            sb.Append("{\\f").Append(FontCode).Append(" ").Append(UiTheme.CodeFontFamily).Append(";}");
            sb.Append("}\n");
            // The leading empty entry is colour 0 (auto), so the grey 60,60,60 is index 1, which
            // \cf1 below selects for all text.
            sb.Append("{\\colortbl;\\red60\\green60\\blue60;}\n");
            sb.Append("\\f").Append(FontBody).Append("\\fs").Append(FontSizeHalfPts).Append("\\cf1\n");
        }

        static void WriteFooter(StringBuilder sb)
        {
            // Closes the outer group opened by "{\rtf1" in WriteHeader.
            sb.Append("}");
        }

        // ── Block-level rendering ──

        static void RenderBlocks(StringBuilder sb, ContainerBlock container)
        {
            for (int i = 0; i < container.Count; i++)
                RenderBlock(sb, container[i]);
        }

        static void RenderBlock(StringBuilder sb, Block block)
        {
            // FencedCodeBlock is tested before CodeBlock, its base type; both go to the same
            // writer. Unmatched containers and leaves reach the generic fallbacks below, and
            // anything else is dropped.
            if (block is HeadingBlock h) { RenderHeading(sb, h); return; }
            if (block is ParagraphBlock p) { RenderParagraph(sb, p); return; }
            if (block is FencedCodeBlock fc) { RenderCodeBlock(sb, fc); return; }
            if (block is CodeBlock cb) { RenderCodeBlock(sb, cb); return; }
            if (block is ThematicBreakBlock) { RenderThematicBreak(sb); return; }
            if (block is QuoteBlock q) { RenderQuote(sb, q); return; }
            if (block is ListBlock l) { RenderList(sb, l); return; }
            if (block is HtmlBlock) { /* skip raw HTML */ return; }

            // Generic fallback
            if (block is ContainerBlock container) { RenderContainerAsText(sb, container); return; }
            // A leaf whose Inline is null produces no output at all.
            if (block is LeafBlock leaf) { RenderBlockInline(sb, leaf); return; }
        }

        static void RenderBlockInline(StringBuilder sb, Block block)
        {
            if (block is LeafBlock leaf && leaf.Inline != null)
            {
                RenderInlines(sb, leaf.Inline);
                sb.Append("\\par\n");
            }
        }

        static void RenderHeading(StringBuilder sb, HeadingBlock h)
        {
            // Bold for headings, no point size change
            sb.Append("\\b ");
            if (h.Inline != null) RenderInlines(sb, h.Inline);
            // The heading level is ignored; every heading is the same size, differing only by
            // bold.
            sb.Append("\\b0\n");
            sb.Append("\\par\n");
        }

        static void RenderParagraph(StringBuilder sb, ParagraphBlock p)
        {
            if (p.Inline != null) RenderInlines(sb, p.Inline);
            sb.Append("\\par\n");
        }

        static void RenderThematicBreak(StringBuilder sb)
        {
            // An empty paragraph with a single bottom border draws the rule (\brdrw10 is the line
            // width and \brsp20 the gap, both in twips). The second \pard clears the border so the
            // next paragraph has none.
            sb.Append("\\pard\\brdrb\\brdrs\\brdrw10\\brsp20 \\par\n");
            sb.Append("\\pard\n");
        }

        static void RenderQuote(StringBuilder sb, QuoteBlock quote)
        {
            // A 360-twip (quarter-inch) left indent applies to every nested block until the
            // closing \pard.
            sb.Append("\\pard\\li360\n");
            RenderBlocks(sb, quote);
            sb.Append("\\pard\n");
        }

        static void RenderCodeBlock(StringBuilder sb, LeafBlock code)
        {
            sb.Append("\\pard\\li360\n");
            var lines = code.Lines;
            // Lines are joined with \par except after the last one, which the final \par closes.
            // Three lines therefore produce three \par in total.
            for (int i = 0; i < lines.Count; i++)
            {
                // Each line switches to the code font and back, so the text that follows is in the
                // body font again.
                sb.Append("\\f").Append(FontCode).Append(" ");
                AppendEscaped(sb, lines.Lines[i].Slice.ToString());
                sb.Append("\\f").Append(FontBody).Append(" ");
                if (i < lines.Count - 1) sb.Append("\\par\n");
            }
            sb.Append("\\par\n\\pard\n");
        }

        static void RenderList(StringBuilder sb, ListBlock list)
        {
            // Item numbers come from this counter, so ordered items are numbered 1, 2, 3 in order,
            // and children that are not items are skipped.
            int idx = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is ListItemBlock item)
                {
                    idx++;
                    // A hanging indent: \fi-360 pulls the first line back to the margin for the
                    // prefix, and wrapped lines align at 360 twips.
                    sb.Append("\\pard\\li360\\fi-360\n");
                    RenderListPrefix(sb, item, list.IsOrdered, idx);
                    RenderListItemContent(sb, item);
                    sb.Append("\\par\n");
                }
            }
            // Resets the list's indents for the blocks that follow.
            sb.Append("\\pard\n");
        }

        static void RenderListPrefix(StringBuilder sb, ListItemBlock item, bool ordered, int idx)
        {
            if (ordered)
            {
                AppendEscaped(sb, idx + ". ");
            }
            else
            {
                sb.Append("\\u8226?  ");
            }
        }

        static void RenderListItemContent(StringBuilder sb, ListItemBlock item)
        {
            // The item's paragraphs are emitted inline with no \par between them, so they share
            // the single \par that RenderList writes after the item.
            for (int j = 0; j < item.Count; j++)
            {
                var child = item[j];
                if (child is ParagraphBlock p && p.Inline != null)
                    RenderInlines(sb, p.Inline);
                else if (child is ContainerBlock cb)
                    RenderBlocks(sb, cb);
                else if (child is LeafBlock leaf && leaf.Inline != null)
                    RenderInlines(sb, leaf.Inline);
            }
        }

        static void RenderContainerAsText(StringBuilder sb, ContainerBlock container)
        {
            for (int i = 0; i < container.Count; i++)
                RenderBlockAsText(sb, container[i]);
        }

        /// <summary>
        /// Fallback path for unrecognised containers: it keeps only the text, recursing through
        /// nested containers.
        /// </summary>
        static void RenderBlockAsText(StringBuilder sb, Block block)
        {
            if (block is ContainerBlock container) { RenderContainerAsText(sb, container); return; }
            if (block is LeafBlock leaf && leaf.Inline != null)
            {
                RenderInlines(sb, leaf.Inline);
                sb.Append("\\par\n");
                return;
            }
            // CodeBlock is a LeafBlock, so this branch runs only for code blocks whose Inline is
            // null. Their lines are written in the body font.
            if (block is CodeBlock code)
            {
                var lines = code.Lines;
                for (int i = 0; i < lines.Count; i++)
                {
                    AppendEscaped(sb, lines.Lines[i].Slice.ToString());
                    if (i < lines.Count - 1) sb.Append("\\par\n");
                }
                sb.Append("\\par\n");
            }
        }

        // ── Inline rendering ──

        static void RenderInlines(StringBuilder sb, ContainerInline container)
        {
            for (var inline = container.FirstChild; inline != null; inline = inline.NextSibling)
            {
                RenderInline(sb, inline);
            }
        }

        static void RenderInline(StringBuilder sb, Inline inline)
        {
            if (inline is LiteralInline lit)
            {
                AppendEscaped(sb, lit.Content.ToString());
                return;
            }

            if (inline is EmphasisInline em)
            {
                string openTag, closeTag;
                // '~' delimiters give strikethrough, two delimiters give bold and one gives
                // italic. For example, **x** has DelimiterCount 2 and becomes \b x\b0. The
                // trailing space ends the control word and is not displayed.
                if (em.DelimiterChar == '~')
                { openTag = "\\strike "; closeTag = "\\strike0 "; }
                else if (em.DelimiterCount >= 2)
                { openTag = "\\b "; closeTag = "\\b0 "; }
                else
                { openTag = "\\i "; closeTag = "\\i0 "; }

                sb.Append(openTag);
                RenderInlines(sb, em);
                sb.Append(closeTag);
                return;
            }

            if (inline is CodeInline code)
            {
                sb.Append("\\f").Append(FontCode).Append(" ");
                AppendEscaped(sb, code.Content);
                sb.Append("\\f").Append(FontBody).Append(" ");
                return;
            }

            if (inline is LinkInline link)
            {
                // Images are dropped. A link shows its child text, and its URL appears only when
                // it has no children.
                if (link.IsImage) return;
                if (link.FirstChild != null)
                {
                    RenderInlines(sb, link); // link is ContainerInline
                    return;
                }
                if (!string.IsNullOrEmpty(link.Url))
                    AppendEscaped(sb, link.Url);
                return;
            }

            if (inline is AutolinkInline autolink)
            {
                AppendEscaped(sb, autolink.Url);
                return;
            }

            if (inline is HtmlInline) return; // skip raw HTML

            if (inline is LineBreakInline br)
            {
                // Only hard breaks become \line. Soft breaks emit nothing.
                if (br.IsHard) sb.Append("\\line\n");
                return;
            }

            // Generic container fallback
            if (inline is ContainerInline container)
                RenderInlines(sb, container);
        }

        // ── Text escaping ──

        static void AppendEscaped(StringBuilder sb, string text)
        {
            // Null text appends nothing.
            if (text == null) return;
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '{':
                        sb.Append("\\{");
                        break;
                    case '}':
                        sb.Append("\\}");
                        break;
                    // Raw newlines are dropped because line and paragraph breaks come only from
                    // explicit \line and \par.
                    case '\n':
                    case '\r':
                        break;
                    default:
                        // ASCII characters other than the three RTF specials are copied unchanged.
                        if (ch < 128)
                        {
                            sb.Append(ch);
                        }
                        else
                        {
                            sb.Append("\\u").Append((short)ch).Append("?");
                        }
                        break;
                }
            }
        }
    }
}
