/*
 * Turns an HTML report held as bytes into two download formats: a UTF-8 HTML payload with a
 * byte-order mark for spreadsheet import, and a small PDF built by hand. ToPdf flattens the markup
 * to plain text lines through HtmlLines and Wrap, splits them into fixed-size pages, and builds
 * numbered PDF objects. It then writes them while recording each object's byte offset, so the
 * cross-reference table can point at every object. PdfEscape limits page text to printable ASCII,
 * so the stream lengths measured with ASCII match the bytes WriteAscii later emits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace OfflineTallyConnector
{
    internal static class CaReportExports
    {
        /// <summary>
        /// A null input is treated as empty, which yields only the three-byte UTF-8 preamble.
        /// </summary>
        public static byte[] ToExcel(byte[] htmlBytes)
        {
            string html = Encoding.UTF8.GetString(htmlBytes == null ? new byte[0] : htmlBytes);
            // The bytes written here are UTF-8, so any UTF-16 declaration is replaced
            // with an agreeing UTF-8 declaration.
            html = Regex.Replace(
                html,
                "charset\\s*=\\s*([\"']?)utf-16\\1",
                "charset=$1utf-8$1",
                RegexOptions.IgnoreCase);
            // A content-type meta tag is added only when the document has no meta tag at all,
            // placed straight after the opening head tag; without a head tag nothing is inserted.
            if (html.IndexOf("<meta", StringComparison.OrdinalIgnoreCase) < 0)
            {
                html = Regex.Replace(
                    html,
                    "<head[^>]*>",
                    "$0<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">",
                    RegexOptions.IgnoreCase);
            }
            byte[] content = Encoding.UTF8.GetBytes(html);
            // The byte-order mark goes in front of the re-encoded text so readers detect UTF-8
            // instead of guessing a legacy code page.
            byte[] preamble = Encoding.UTF8.GetPreamble();
            byte[] output = new byte[preamble.Length + content.Length];
            Buffer.BlockCopy(preamble, 0, output, 0, preamble.Length);
            Buffer.BlockCopy(content, 0, output, preamble.Length, content.Length);
            return output;
        }

        public static byte[] ToPdf(byte[] htmlBytes, string title)
        {
            string html = Encoding.UTF8.GetString(htmlBytes == null ? new byte[0] : htmlBytes);
            List<string> lines = HtmlLines(html);
            string heading = string.IsNullOrWhiteSpace(title) ? "CA/GSTP Report" : title.Trim();
            // A title containing an underscore is not used; the first extracted text line becomes
            // the heading and is removed from the body.
            if (lines.Count > 0 && heading.IndexOf('_') >= 0)
            {
                heading = lines[0];
                lines.RemoveAt(0);
            }
            // An empty report still produces one page carrying this message, so the document
            // always has at least one page.
            if (lines.Count == 0) lines.Add("No rows were returned for this report.");
            const int rowsPerPage = 62;
            List<List<string>> pages = new List<List<string>>();
            for (int index = 0; index < lines.Count; index += rowsPerPage)
            {
                // With 62 lines per page, 130 lines become pages of 62, 62 and 6 lines.
                pages.Add(lines.GetRange(index, Math.Min(rowsPerPage, lines.Count - index)));
            }

            // Object order: catalog, pages, font, then a page object and a content stream per page.
            int objectCount = 3 + pages.Count * 2;
            // The array has one extra slot so each index equals its object number; slot 0 stays
            // unused. Three pages give 3 + 6 = 9 objects.
            string[] objects = new string[objectCount + 1];
            StringBuilder kids = new StringBuilder();
            for (int index = 0; index < pages.Count; index++)
            {
                // Page objects take the even numbers 4, 6, 8 and so on, and each page's content
                // stream takes the next odd number.
                kids.Append((4 + index * 2).ToString(CultureInfo.InvariantCulture))
                    .Append(" 0 R ");
            }
            objects[1] = "<< /Type /Catalog /Pages 2 0 R >>";
            objects[2] = "<< /Type /Pages /Kids [" + kids + "] /Count " +
                pages.Count.ToString(CultureInfo.InvariantCulture) + " >>";
            objects[3] = "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>";

            for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
            {
                int pageObject = 4 + pageIndex * 2;
                int contentObject = pageObject + 1;
                StringBuilder content = new StringBuilder();
                // Text is Courier at 7 points starting at (30, 565) with 8-point leading. A full
                // page is the heading, a rule and 62 lines, 64 in all, which ends about 512 points
                // lower, inside the 595-point-high landscape box.
                content.Append("BT\n/F1 7 Tf\n30 565 Td\n8 TL\n");
                content.Append("(").Append(PdfEscape(heading + "    Page " +
                    (pageIndex + 1).ToString(CultureInfo.InvariantCulture) + " of " +
                    pages.Count.ToString(CultureInfo.InvariantCulture))).Append(") Tj\nT*\n");
                content.Append("(").Append(PdfEscape(new string('-', 140))).Append(") Tj\nT*\n");
                foreach (string line in pages[pageIndex])
                    content.Append("(").Append(PdfEscape(line)).Append(") Tj\nT*\n");
                content.Append("ET\n");
                // The Length entry must count the stream bytes exactly. PdfEscape leaves only
                // ASCII, so this count equals what WriteAscii writes.
                byte[] bytes = Encoding.ASCII.GetBytes(content.ToString());
                objects[pageObject] = "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] " +
                    "/Resources << /Font << /F1 3 0 R >> >> /Contents " +
                    contentObject.ToString(CultureInfo.InvariantCulture) + " 0 R >>";
                objects[contentObject] = "<< /Length " +
                    bytes.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n" + content +
                    "endstream";
            }

            using (MemoryStream stream = new MemoryStream())
            {
                WriteAscii(stream, "%PDF-1.4\n%Contoso\n");
                long[] offsets = new long[objectCount + 1];
                for (int index = 1; index <= objectCount; index++)
                {
                    // The offset is taken before the object header is written, because the xref
                    // table needs the position where "n 0 obj" starts.
                    offsets[index] = stream.Position;
                    WriteAscii(stream, index.ToString(CultureInfo.InvariantCulture) + " 0 obj\n" +
                        objects[index] + "\nendobj\n");
                }
                long xref = stream.Position;
                WriteAscii(stream, "xref\n0 " + (objectCount + 1).ToString(CultureInfo.InvariantCulture) + "\n");
                // The xref table must begin with the free entry for object 0, and each later entry
                // is a 10-digit offset followed by generation 00000.
                WriteAscii(stream, "0000000000 65535 f \n");
                for (int index = 1; index <= objectCount; index++)
                {
                    WriteAscii(stream, offsets[index].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                }
                // startxref gives the byte position of the "xref" keyword recorded above, and
                // /Size counts object 0 as well.
                WriteAscii(stream, "trailer\n<< /Size " +
                    (objectCount + 1).ToString(CultureInfo.InvariantCulture) + " /Root 1 0 R >>\nstartxref\n" +
                    xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The order of the steps matters. Script and style bodies are removed before the general
        /// tag strip so their text is not kept. Row, paragraph and heading ends become line breaks,
        /// cell ends become " | ", and any other tag becomes a space. Entities are decoded only
        /// after tags are gone, so a decoded "&amp;lt;" is not mistaken for a tag.
        /// </summary>
        private static List<string> HtmlLines(string html)
        {
            string text = Regex.Replace(html ?? string.Empty, "(?is)<(script|style)[^>]*>.*?</\\1>", string.Empty);
            text = Regex.Replace(text, "(?is)</(tr|p|div|h[1-6])\\s*>", "\n");
            text = Regex.Replace(text, "(?is)<br\\s*/?>", "\n");
            text = Regex.Replace(text, "(?is)</(td|th)\\s*>", " | ");
            text = Regex.Replace(text, "(?is)<[^>]+>", " ");
            text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
            List<string> lines = new List<string>();
            foreach (string raw in text.Replace("\r", string.Empty).Split('\n'))
            {
                string line = Regex.Replace(raw, "[\\t ]+", " ").Trim();
                // Strips the separator that the last cell of each row leaves at the end of the
                // line.
                line = line.Trim('|').Trim();
                if (line.Length == 0) continue;
                foreach (string wrapped in Wrap(line, 145)) lines.Add(wrapped);
            }
            return lines;
        }

        /// <summary>
        /// Each piece is cut at the last space at or before width. If that space lies before
        /// width/2, or there is none, the line is cut hard at width. With width 145 and the last
        /// space at 50, 50 &lt; 72, so the cut is at 145.
        /// </summary>
        private static IEnumerable<string> Wrap(string value, int width)
        {
            string remaining = value;
            while (remaining.Length > width)
            {
                int cut = remaining.LastIndexOf(' ', width);
                if (cut < width / 2) cut = width;
                yield return remaining.Substring(0, cut).TrimEnd();
                remaining = remaining.Substring(cut).TrimStart();
            }
            if (remaining.Length > 0) yield return remaining;
        }

        private static string PdfEscape(string value)
        {
            StringBuilder output = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                // Any character outside 0x20–0x7E, including accented letters and currency
                // symbols, prints as '?'. Backslash and parentheses are escaped because they
                // delimit PDF literal strings.
                char safe = character >= ' ' && character <= '~' ? character : '?';
                if (safe == '\\' || safe == '(' || safe == ')') output.Append('\\');
                output.Append(safe);
            }
            return output.ToString();
        }

        private static void WriteAscii(Stream stream, string value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
