/*
 * Turns an HTML string into a PDF that holds only its plain text. HtmlToLines walks the parsed
 * HTML tree and collects trimmed text lines, flagging the ones inside h1–h6 as headings. WritePdf
 * then lays those lines out from the top of the page down, wrapping words and starting new pages
 * as needed. It uses a font resolver, installed once, that maps every family name onto system
 * TrueType files. GeneratePDF runs both steps and writes into a temp folder under the root path;
 * it posts its completion message even after a failure. Styling, images and links are dropped, and
 * only text and heading weight survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Xamarin.Forms;

namespace midafen.LocalWebServer
{
    /// <summary>
    /// Writes the text of HTMLString as <GetRootPath()>/temp/<FileName>.pdf, then sends
    /// "CreatePdfCompleted" with the file path.
    /// </summary>
    public class Html2Pdf
    {
        /// <summary>
        /// Margin in points on all four sides; it is also the x of every line and the y where each
        /// page starts.
        /// </summary>
        const double PageMargin = 40;
        /// <summary>
        /// Body and heading font sizes in points.
        /// </summary>
        const double BodySize = 10;
        const double HeadingSize = 13;
        /// <summary>
        /// Family name passed to XFont; SystemFontResolver ignores it and always answers with the
        /// one family it chose.
        /// </summary>
        const string FontFamily = "Sans";

        /// <summary>
        /// Guards the check-and-set of the process-wide font resolver when several PDFs are
        /// generated at once.
        /// </summary>
        static readonly object _fontlock = new object();

        /// <summary>
        /// Null or empty HTML gives no lines, and the PDF is then a single blank page.
        /// </summary>
        public string HTMLString { get; set; }
        /// <summary>
        /// Base name without extension; null or empty becomes "document".
        /// </summary>
        public string FileName { get; set; }

        public void GeneratePDF()
        {
            string path = "";
            try
            {
                var folder = Path.Combine(DependencyService.Get<IFileService>().GetRootPath(), "temp");
                Directory.CreateDirectory(folder);
                // Example: FileName "report" gives <root>/temp/report.pdf.
                path = Path.Combine(folder, (string.IsNullOrEmpty(FileName) ? "document" : FileName) + ".pdf");
                WritePdf(HtmlToLines(HTMLString), path);
            }
            catch (Exception ex)
            {
                // Failures are only logged; path then holds whatever was built so far, which is
                // empty if the folder step itself failed.
                DependencyService.Get<IFileService>()?.ConsoleWrite($"Html2Pdf: {ex.Message}");
            }
            // Sent on failure too, so the mail step reports the missing file instead of waiting; from the main
            // loop, after the caller's current work, as a renderer's completion comes.
            Device.BeginInvokeOnMainThread(() => MessagingCenter.Send<Html2Pdf, string>(this, "CreatePdfCompleted", path));
        }

        /// <summary>
        /// Pages are created lazily on the first line. gfx is the drawing surface of the current
        /// page, and y is the top of the next row in points from the page top.
        /// </summary>
        static void WritePdf(List<TextLine> lines, string path)
        {
            EnsureFontResolver();
            using (var document = new PdfDocument())
            {
                var body = new XFont(FontFamily, BodySize, XFontStyleEx.Regular);
                var heading = new XFont(FontFamily, HeadingSize, XFontStyleEx.Bold);
                PdfPage page = null;
                XGraphics gfx = null;
                double y = 0;
                try
                {
                    foreach (var line in lines)
                    {
                        var font = line.Heading ? heading : body;
                        // Row pitch: 10 × 1.4 = 14 pt for body text and 13 × 1.4 = 18.2 pt for
                        // headings.
                        var lineheight = font.Size * 1.4;
                        if (gfx == null)
                        {
                            page = document.AddPage();
                            gfx = XGraphics.FromPdfPage(page);
                            y = PageMargin;
                        }
                        // Text width is the page width less both margins; for a page 595 pt wide
                        // this leaves 515 pt.
                        var width = page.Width.Point - 2 * PageMargin;
                        foreach (var part in Wrap(gfx, line.Text, font, width))
                        {
                            // A new page starts before any row whose full pitch would cross the
                            // bottom margin. Only one graphics object is kept, so the old one is
                            // disposed before the next page gets its own.
                            if (y + lineheight > page.Height.Point - PageMargin)
                            {
                                gfx.Dispose();
                                page = document.AddPage();
                                gfx = XGraphics.FromPdfPage(page);
                                y = PageMargin;
                            }
                            // Empty parts draw nothing but still take up a row.
                            if (part.Length > 0)
                            {
                                // The baseline sits one font size below y, so the glyphs fill the
                                // row from its top.
                                gfx.DrawString(part, font, XBrushes.Black, new XPoint(PageMargin, y + font.Size), XStringFormats.BaseLineLeft);
                            }
                            y += lineheight;
                        }
                    }
                    // A document with no lines still gets one blank page, so the saved file always
                    // has a page.
                    if (document.PageCount == 0)
                    {
                        document.AddPage();
                    }
                }
                finally
                {
                    // Runs even if drawing threw, and before Save, so the last page's drawing is
                    // released first.
                    gfx?.Dispose();
                }
                document.Save(path);
            }
        }

        /// <summary>
        /// Greedy word wrap: words are added while the measured line fits the width, and a word
        /// that would overflow starts the next row. Example: with room for "aa bb" but not "aa bb
        /// cc", the text "aa bb cc" yields "aa bb" and then "cc".
        /// </summary>
        static IEnumerable<string> Wrap(XGraphics gfx, string text, XFont font, double width)
        {
            // Null or empty text still yields one empty row, so the caller advances by a line.
            if (string.IsNullOrEmpty(text))
            {
                yield return "";
                yield break;
            }
            var current = new StringBuilder();
            foreach (var word in text.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (gfx.MeasureString(candidate, font).Width <= width)
                {
                    current.Clear().Append(candidate);
                    continue;
                }
                // The word does not fit after the text gathered so far, so that text is emitted
                // first and the word starts a fresh row.
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                // A word wider than the line is cut into pieces that fit.
                var rest = word;
                while (rest.Length > 0 && gfx.MeasureString(rest, font).Width > width)
                {
                    int n = rest.Length - 1;
                    // Shrinks the piece one character at a time from its end until it fits.
                    // Example: if "abcdefgh" fits only up to "abcde", n drops from 7 to 5, "abcde"
                    // is yielded and "fgh" is measured next.
                    while (n > 1 && gfx.MeasureString(rest.Substring(0, n), font).Width > width)
                    {
                        n--;
                    }
                    yield return rest.Substring(0, n);
                    rest = rest.Substring(n);
                }
                // The fitting remainder of a cut word begins the next row, so later words can join
                // it.
                current.Append(rest);
            }
            // Emits the last row, which is empty only when the text held nothing but spaces.
            yield return current.ToString();
        }

        #region html to text
        /// <summary>
        /// One row before wrapping: trimmed, non-empty text, and whether it came from inside an
        /// h1–h6 element.
        /// </summary>
        class TextLine
        {
            public string Text;
            public bool Heading;
        }

        /// <summary>
        /// Elements that end the current line both before and after their content, so their text
        /// never shares a line with what surrounds them.
        /// </summary>
        static readonly HashSet<string> BlockTags = new HashSet<string>
        {
            "p", "div", "br", "hr", "li", "ul", "ol", "dl", "dt", "dd", "tr", "table", "thead", "tbody", "tfoot",
            "section", "article", "header", "footer", "nav", "aside", "main", "blockquote", "pre", "form",
            "h1", "h2", "h3", "h4", "h5", "h6", "figure", "figcaption", "caption", "address", "fieldset"
        };

        /// <summary>
        /// Elements whose whole subtree is dropped, text included.
        /// </summary>
        static readonly HashSet<string> SkippedTags = new HashSet<string> { "script", "style", "head", "title", "noscript", "template" };

        /// <summary>
        /// Depth-first walk that appends the text of consecutive inline nodes into one buffer and
        /// cuts that buffer into a line at each block boundary. Example: "&lt;p&gt;Hi
        /// &lt;b&gt;you&lt;/b&gt;&lt;/p&gt;&lt;li&gt;x&lt;/li&gt;" gives the lines "Hi you" and "•
        /// x".
        /// </summary>
        static List<TextLine> HtmlToLines(string html)
        {
            var lines = new List<TextLine>();
            if (string.IsNullOrEmpty(html))
            {
                return lines;
            }
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var current = new StringBuilder();
            bool heading = false;

            // Turns the buffer into a line if it holds non-space text, then empties it and clears
            // the heading flag, so the flag covers only the line in progress.
            void Flush()
            {
                var text = current.ToString().Trim();
                if (text.Length > 0)
                {
                    lines.Add(new TextLine { Text = text, Heading = heading });
                }
                current.Clear();
                heading = false;
            }

            void Walk(HtmlNode node)
            {
                if (node.NodeType == HtmlNodeType.Comment)
                {
                    return;
                }
                if (node.NodeType == HtmlNodeType.Text)
                {
                    // Entities are decoded and every whitespace run becomes a single space.
                    var text = Regex.Replace(HtmlEntity.DeEntitize(node.InnerText), @"\s+", " ");
                    if (text.Length > 0)
                    {
                        // Avoids a double space where one text node ends with a space and the next
                        // begins with one.
                        if (current.Length > 0 && current[current.Length - 1] == ' ' && text[0] == ' ')
                        {
                            text = text.Substring(1);
                        }
                        current.Append(text);
                    }
                    return;
                }
                // Element names are compared in lower case; a name in neither set, such as that of
                // the document node, is simply walked through.
                var name = node.Name.ToLowerInvariant();
                if (SkippedTags.Contains(name))
                {
                    return;
                }
                bool block = BlockTags.Contains(name);
                if (block)
                {
                    // Flushing before the block keeps any text that came before it on a line of
                    // its own.
                    Flush();
                }
                // An "h" followed by a digit marks the line as a heading. The flag is set after
                // the opening flush, so it applies to the heading's own text.
                if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))
                {
                    heading = true;
                }
                // Each li is a block and so gets its own line, which starts with a bullet.
                if (name == "li")
                {
                    current.Append("• ");
                }
                // Cells after the first in a row are joined with three spaces; since tr is a
                // block, each table row becomes one line.
                if ((name == "td" || name == "th") && current.Length > 0)
                {
                    current.Append("   ");
                }
                foreach (var child in node.ChildNodes)
                {
                    Walk(child);
                }
                // The closing flush makes the following text start a new line and resets the
                // heading flag.
                if (block)
                {
                    Flush();
                }
            }

            Walk(doc.DocumentNode);
            // Catches trailing text that no block element closed.
            Flush();
            return lines;
        }
        #endregion

        /// <summary>
        /// Installs the resolver only if none is set, so a resolver that is already installed stays
        /// in place.
        /// </summary>
        static void EnsureFontResolver()
        {
            lock (_fontlock)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new SystemFontResolver();
                }
            }
        }

        /// <summary>
        /// Any family resolves to one sans-serif TrueType family found among the system fonts
        /// (/usr/share/fonts, the user's fonts, or the Windows fonts folder).
        /// </summary>
        class SystemFontResolver : IFontResolver
        {
            /// <summary>
            /// Families tried in order; each row lists the regular, bold, italic and bold-italic
            /// file names, in the same index order as _files.
            /// </summary>
            static readonly string[][] Candidates =
            {
                new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf" },
                new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf" },
                new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" },
                new[] { "FreeSans.ttf", "FreeSansBold.ttf", "FreeSansOblique.ttf", "FreeSansBoldOblique.ttf" },
            };

            // Regular, bold, italic, bold italic; null where the family has no such file.
            readonly string[] _files = new string[4];

            /// <summary>
            /// Scans every font folder once, keeping the first path seen for each file name, with
            /// names compared case-insensitively. Folders that cannot be read are skipped. The
            /// first family whose regular file exists is chosen. Failing that, the file with the
            /// lowest ordinal path becomes the regular face, so the choice is stable; if there are
            /// no .ttf files, it stays null.
            /// </summary>
            public SystemFontResolver()
            {
                var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dir in FontFolders())
                {
                    try
                    {
                        foreach (var f in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                        {
                            var n = Path.GetFileName(f);
                            if (!found.ContainsKey(n))
                            {
                                found[n] = f;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                foreach (var family in Candidates)
                {
                    if (found.TryGetValue(family[0], out var regular))
                    {
                        _files[0] = regular;
                        for (int i = 1; i < 4; i++)
                        {
                            _files[i] = found.TryGetValue(family[i], out var f) ? f : null;
                        }
                        return;
                    }
                }
                // No known family: any TrueType file will do for plain text.
                _files[0] = found.Values.OrderBy(v => v, StringComparer.Ordinal).FirstOrDefault();
            }

            /// <summary>
            /// Only folders that exist are returned; the profile and Windows Fonts entries are
            /// added only when the platform reports those paths.
            /// </summary>
            static IEnumerable<string> FontFolders()
            {
                var dirs = new List<string> { "/usr/share/fonts", "/usr/local/share/fonts" };
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home))
                {
                    dirs.Add(Path.Combine(home, ".fonts"));
                    dirs.Add(Path.Combine(home, ".local", "share", "fonts"));
                }
                var windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                if (!string.IsNullOrEmpty(windows))
                {
                    dirs.Add(windows);
                }
                return dirs.Where(Directory.Exists);
            }

            /// <summary>
            /// Maps the requested style to an index into _files: bold adds 1 and italic adds 2. The
            /// face name carries that index so GetFont can read it back. Example: bold italic gives
            /// index 3 and the face "midafen#3" when that file was found.
            /// </summary>
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                // With no font file at all, null tells the library that no face is available.
                if (_files[0] == null)
                {
                    return null;
                }
                int index = (isBold ? 1 : 0) + (isItalic ? 2 : 0);
                if (_files[index] != null)
                {
                    return new FontResolverInfo("midafen#" + index);
                }
                // Missing styles are simulated from the regular face.
                return new FontResolverInfo("midafen#0", isBold, isItalic);
            }

            /// <summary>
            /// Reads the index that follows the 8-character "midafen#" prefix. Unknown names,
            /// numbers that fail to parse and styles without a file all fall back to the regular
            /// file at index 0.
            /// </summary>
            public byte[] GetFont(string faceName)
            {
                int index = 0;
                if (faceName != null && faceName.StartsWith("midafen#", StringComparison.Ordinal))
                {
                    int.TryParse(faceName.Substring(8), out index);
                }
                var file = (index >= 0 && index < 4 ? _files[index] : null) ?? _files[0];
                // The file is read from disk on every call; the result is null when no file was
                // found.
                return file == null ? null : File.ReadAllBytes(file);
            }
        }
    }
}
