/*
 * Turns a quote held as rows of strings into one of four file formats and swaps the result into
 * place. Write creates a uniquely named temporary file next to the target, passes its stream to
 * the PDF, workbook, word-processing or CSV writer chosen by the format number, then replaces or
 * moves it onto the target path. The writers share one row layout: row 0 is the title, rows 1 to 3
 * are header lines, row 4 is the table header, seven-column rows are items and other rows are
 * summary lines. The workbook and document writers build zip packages through shared part helpers,
 * while the PDF writer draws pages as JPEG images and wraps them in hand-built PDF objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

class QuoteFiles
{
    static readonly string OpenXml = "http://schemas.openxmlformats.org/";
    static readonly string Office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
    static readonly string Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Package parts are written without a byte-order mark; the CSV writer uses its own encoding
    /// with one.
    /// </summary>
    static readonly Encoding U = new UTF8Encoding(false);
    static string X(string s) { return SecurityElement.Escape(s ?? ""); }
    /// <summary>
    /// Drops characters XML cannot carry; surrogate halves are kept because IsXmlChar rejects each
    /// half alone, so paired characters such as emoji survive.
    /// </summary>
    static string Clean(string s) { return new string((s ?? "").Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray()); }
    static string Esc(string s) { return X(Clean(s)); }
    /// <summary>
    /// Rows 0 to 3 are never numeric; in seven-column rows any column but the first two may be, in
    /// two-column rows only the second. Example: "1250.5" in column 3 of row 6 parses and becomes a
    /// numeric cell, while the same text in column 1 stays text.
    /// </summary>
    static bool IsValue(string[] r, int i, int row) { if (row <= 3 || !((r.Length == 7 && i != 0 && i != 1) || (r.Length == 2 && i == 1))) return false; decimal n; return decimal.TryParse(r[i], NumberStyles.Number, CultureInfo.InvariantCulture, out n); }
    /// <summary>
    /// A field starting, after leading spaces, with =, +, - or @, or starting with a tab or line
    /// break, gets a leading apostrophe so spreadsheet programs do not treat it as a formula; each
    /// field is then quoted with inner quotes doubled, so =1+"a" becomes "'=1+""a""".
    /// </summary>
    static string SafeCsv(string s) { string t = s.TrimStart(); if (t.Length > 0 && "=+-@".Contains(t[0]) || s.Length > 0 && "\t\r\n".Contains(s[0])) s = "'" + s; return "\"" + s.Replace("\"", "\"\"") + "\""; }
    /// <summary>
    /// Disposing the writer closes the entry stream, which must happen before the next entry is
    /// created in Create mode.
    /// </summary>
    static void Part(ZipArchive z, string k, string content) { using (var w = new StreamWriter(z.CreateEntry(k).Open(), U)) w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + content); }
    static string Relationships(string id, string type, string target) { return "<Relationships xmlns=\"" + Rel + "\"><Relationship Id=\"" + id + "\" Type=\"" + Office + type + "\" Target=\"" + target + "\"/></Relationships>"; }
    /// <summary>
    /// Arguments come in pairs of part path and content-type suffix, so an odd count would fail on
    /// a[i + 1].
    /// </summary>
    static string Types(params string[] a) { var b = new StringBuilder("<Types xmlns=\"" + OpenXml + "package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"); for (int i = 0; i < a.Length; i += 2) b.Append("<Override PartName=\"/" + a[i] + "\" ContentType=\"application/vnd.openxmlformats-officedocument." + a[i + 1] + "+xml\"/>"); return b.Append("</Types>").ToString(); }
    static void Xlsx(Stream f, IList<string[]> rows) {
        // leaveOpen keeps the file stream open after the archive writes its directory, so Write
        // still closes it.
        using (var z = new ZipArchive(f, ZipArchiveMode.Create, true)) {
            Part(z, "[Content_Types].xml", Types("xl/workbook.xml", "spreadsheetml.sheet.main", "xl/worksheets/sheet1.xml", "spreadsheetml.worksheet"));
            Part(z, "_rels/.rels", Relationships("rId1", "officeDocument", "xl/workbook.xml"));
            Part(z, "xl/_rels/workbook.xml.rels", Relationships("rId1", "worksheet", "worksheets/sheet1.xml"));
            var ns = OpenXml + "spreadsheetml/2006/main";
            // The r prefix needs the relationships namespace without the trailing slash that
            // Office keeps for building type URIs.
            Part(z, "xl/workbook.xml", "<workbook xmlns=\"" + ns + "\" xmlns:r=\"" + Office.TrimEnd('/') + "\"><sheets><sheet name=\"Bao gia\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            var b = new StringBuilder("<worksheet xmlns=\"" + ns + "\"><cols><col min=\"1\" max=\"1\" width=\"44\" customWidth=\"1\"/><col min=\"2\" max=\"7\" width=\"20\" customWidth=\"1\"/></cols><sheetData>");
            // Column index becomes a letter, so column 2 of row 0 is C1, which covers only columns
            // A to Z. Non-numeric cells are inline strings, so no shared-string part is needed.
            for (int r = 0; r < rows.Count; r++) { b.Append("<row r=\"" + (r + 1) + "\">"); for (int c = 0; c < rows[r].Length; c++) { string a = ((char)(65 + c)) + (r + 1).ToString(), v = Esc(rows[r][c]); if (IsValue(rows[r], c, r)) b.Append("<c r=\"" + a + "\"><v>" + v + "</v></c>"); else b.Append("<c r=\"" + a + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + v + "</t></is></c>"); } b.Append("</row>"); }
            Part(z, "xl/worksheets/sheet1.xml", b.Append("</sheetData></worksheet>").ToString());
        }
    }
    static string WordP(string x, bool bold) { return "<w:p><w:r>" + (bold ? "<w:rPr><w:b/></w:rPr>" : "") + "<w:t xml:space=\"preserve\">" + Esc(x) + "</w:t></w:r></w:p>"; }
    static void Word(Stream f, IList<string[]> rows) {
        using (var z = new ZipArchive(f, ZipArchiveMode.Create, true)) {
            Part(z, "[Content_Types].xml", Types("word/document.xml", "wordprocessingml.document.main"));
            Part(z, "_rels/.rels", Relationships("rId1", "officeDocument", "word/document.xml"));
            var b = new StringBuilder("<w:document xmlns:w=\"" + OpenXml + "wordprocessingml/2006/main\"><w:body>");
            // Title and header rows become paragraphs with cells joined by spaces; only the title
            // row, matched by reference, is bold.
            foreach (var x in rows.Take(4)) b.Append(WordP(string.Join(" ", x), x == rows[0]));
            b.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9000\" w:type=\"dxa\"/><w:tblBorders><w:bottom w:val=\"single\" w:sz=\"4\" w:color=\"BCCBC6\"/><w:insideH w:val=\"single\" w:sz=\"4\" w:color=\"BCCBC6\"/></w:tblBorders></w:tblPr><w:tblGrid>");
            // Row 4 fixes the column count and splits the 9000-twip width evenly, e.g. seven
            // columns of 1285.
            int cols = rows[4].Length; for (int i = 0; i < cols; i++) b.Append("<w:gridCol w:w=\"" + (9000 / cols) + "\"/>"); b.Append("</w:tblGrid>");
            // The table runs from row 4 until the first row of another length; row 4 is bold and
            // repeats as a header on each page.
            for (int i = 4; i < rows.Count && rows[i].Length == cols; i++) { b.Append("<w:tr>" + (i == 4 ? "<w:trPr><w:tblHeader/></w:trPr>" : "")); foreach (var c in rows[i]) b.Append("<w:tc>" + WordP(c, i == 4) + "</w:tc>"); b.Append("</w:tr>"); }
            b.Append("</w:tbl>");
            // Rows after the table header with a different length become bold "label: value"
            // paragraphs below the table.
            foreach (var x in rows.Skip(5).Where(r => r.Length != cols)) b.Append(WordP(string.Join(": ", x), true));
            Part(z, "word/document.xml", b.Append("<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"960\" w:bottom=\"960\" w:left=\"960\" w:right=\"960\"/></w:sectPr></w:body></w:document>").ToString());
        }
    }
    /// <summary>
    /// vi-VN groups with dots and uses a comma for decimals, and the dots then become spaces:
    /// "1234567.5" turns into "1 234 567,5". Unparsable text is returned unchanged.
    /// </summary>
    static string Show(string s) { decimal n; return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out n) ? n.ToString("#,0.#################", CultureInfo.GetCultureInfo("vi-VN")).Replace(".", " ") : s; }
    /// <summary>
    /// Only PDF syntax passes through here, which is ASCII, so character count equals byte count.
    /// </summary>
    static void Text(Stream m, string s) { var b = Encoding.ASCII.GetBytes(s); m.Write(b, 0, b.Length); }
    static void Pdf(Stream f, IList<string[]> rows) {
        var lines = new List<string>();
        // Row 4 is skipped; each item row gives three lines and a blank spacer, numbered from 1 at
        // row 5, and an empty VAT cell shows a dash. Other rows give one summary line, with a
        // value only when a second cell exists.
        for (int r = 5; r < rows.Count; r++) { var row = rows[r]; if (row.Length == 7) { lines.Add((r - 4) + ". " + row[0]); lines.Add("ĐVT: " + row[1] + "    ·    SL: " + Show(row[2]) + "    ·    Đơn giá: " + Show(row[3]) + " đ"); lines.Add("Trước VAT: " + Show(row[4]) + " đ    |    VAT: " + (row[5] == "" ? "—" : Show(row[5]) + " đ") + "    |    Tổng công bố: " + Show(row[6]) + " đ"); lines.Add(""); } else lines.Add(row[0] + (row.Length > 1 ? ": " + Show(row[1]) + " đ" : "")); }
        var pages = new List<byte[]>();
        using (var t = new Font("Segoe UI", 23, FontStyle.Regular, GraphicsUnit.Pixel)) using (var b = new Font("Segoe UI", 42, FontStyle.Bold, GraphicsUnit.Pixel)) using (var ink = new SolidBrush(Color.FromArgb(23, 46, 39))) using (var wash = new SolidBrush(Color.FromArgb(228, 243, 235))) {
            int q = 0;
            // The do-while yields at least one page even with no lines, and each pass resumes at
            // line q.
            do {
                using (var bmp = new Bitmap(1240, 1754)) using (var g = Graphics.FromImage(bmp)) using (var m = new MemoryStream()) {
                    g.Clear(Color.White); g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.FillRectangle(wash, 62, 55, 1116, 114); g.DrawString(rows[0][0], b, ink, 80, 85);
                    for (int i = 1; i < 4; i++) g.DrawString(string.Join(" ", rows[i]), t, ink, new RectangleF(82, 181 + (i - 1) * 65, 1070, 61));
                    float y = 402;
                    // A line's height is its wrapped height plus 11, at least 26 pixels; a line
                    // that would pass y 1620 moves to the next page, or is cut at 1620 when it
                    // already starts the page.
                    while (q < lines.Count) { float h = Math.Max(26, g.MeasureString(lines[q], t, 1068).Height + 11); if (y + h > 1620 && y > 402) break; g.DrawString(lines[q], t, ink, new RectangleF(85, y, 1070, Math.Min(h, 1620 - y))); y += h; q++; }
                    g.DrawString("Xưởng Sổ Desktop  |  Trang " + (pages.Count + 1), t, ink, 82, 1665);
                    bmp.Save(m, ImageFormat.Jpeg); pages.Add(m.ToArray());
                }
            } while (q < lines.Count);
        }
        using (var m = new MemoryStream()) {
            // Index 0 stands for the free object 0, so offsets[n] is the byte position of object
            // n.
            var offsets = new List<long> { 0 };
            // The number is read after the offset is added, so the first call writes object 1.
            Action<string> add = s => { offsets.Add(m.Position); Text(m, (offsets.Count - 1) + " 0 obj\n" + s + "\nendobj\n"); };
            Text(m, "%PDF-1.4\n"); add("<< /Type /Catalog /Pages 2 0 R >>");
            // Page j uses object 3+3j for the page, 4+3j for its content and 5+3j for the image;
            // with two pages the kids are 3 and 6.
            add("<< /Type /Pages /Count " + pages.Count + " /Kids [" + string.Join(" ", Enumerable.Range(0, pages.Count).Select(j => (3 + 3 * j) + " 0 R")) + "] >>");
            for (int j = 0; j < pages.Count; j++) {
                int no = 3 + 3 * j; add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im " + (no + 2) + " 0 R >> >> /Contents " + (no + 1) + " 0 R >>");
                // The content stream scales the image to fill the 595 by 842 point page.
                add("<< /Length " + "q 595 0 0 842 0 0 cm /Im Do Q\n".Length + " >>\nstream\nq 595 0 0 842 0 0 cm /Im Do Q\nendstream");
                // Written by hand because the body is binary JPEG data, but it still records its
                // offset to keep numbering aligned.
                offsets.Add(m.Position); Text(m, (no + 2) + " 0 obj\n<< /Type /XObject /Subtype /Image /Width 1240 /Height 1754 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + pages[j].Length + " >>\nstream\n"); m.Write(pages[j], 0, pages[j].Length); Text(m, "\nendstream\nendobj\n");
            }
            // Entries are ten-digit offsets in object order after the free entry; each line is 20
            // bytes.
            long xref = m.Position; Text(m, "xref\n0 " + offsets.Count + "\n0000000000 65535 f \n"); foreach (var p in offsets.Skip(1)) Text(m, p.ToString("0000000000") + " 00000 n \n");
            Text(m, "trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n"); m.Position = 0; m.CopyTo(f);
        }
    }
    public static void Write(string file, int format, IList<string[]> rows) {
        // The temporary file shares the target's directory so the final replace or move stays on
        // one volume.
        string path = Path.GetFullPath(file), tmp = Path.Combine(Path.GetDirectoryName(path), ".XuongSo-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write)) {
                // Any unknown format throws, and the finally block removes the temporary file.
                switch (format) { case 0: Pdf(f, rows); break; case 1: Xlsx(f, rows); break; case 2: Word(f, rows); break; case 3: using (var w = new StreamWriter(f, new UTF8Encoding(true))) foreach (var row in rows) w.WriteLine(string.Join(",", row.Select(SafeCsv))); break; default: throw new ArgumentException("Định dạng không hợp lệ.");}
            }
            // The target is touched only after the output is fully written and closed; an existing
            // file is replaced without a backup.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
