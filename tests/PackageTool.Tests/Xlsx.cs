/*
 * Builds minimal .xlsx workbooks for tests: the sheet XML is assembled in memory, then zipped with
 * four fixed package parts. Write places each row and cell by its array index, Entry stores one
 * part as UTF-8 text, and WriteConverter adds a language header row before calling Write.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace PackageTool.Tests
{
    /// <summary>Writes a minimal .xlsx workbook: one sheet, inline-string cells; a null row is left out of the sheet.</summary>
    public static class Xlsx
    {
        public static void Write(string path, params string[][] rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Length; r++)
            {
                if (rows[r] == null)
                    continue;
                // The row number comes from the array index, not a running count, so rows {a,
                // null, b} become rows 1 and 3.
                sheet.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < rows[r].Length; c++)
                {
                    // A null cell is skipped but later cells keep their column: {"x", null, "y"}
                    // in the first row gives cells A1 and C1. Escape turns characters such as &
                    // and < into entities.
                    if (rows[r][c] != null)
                        sheet.Append("<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(rows[r][c]) + "</t></is></c>");
                }
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");
            // ZipArchiveMode.Create fails if the file already exists, so an earlier workbook is
            // deleted first.
            if (File.Exists(path))
                File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Entry(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                // This part and the workbook relationships chain the package root to
                // xl/workbook.xml and its rId1 to worksheets/sheet1.xml, so ids and targets must
                // match across parts.
                Entry(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Entry(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Entry(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Entry(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
            }
        }

        /// <summary>A translation sheet: header row, then one row per key with the languages in FLanguage's order (CH TW EN KR VIE TH JP).</summary>
        public static void WriteConverter(string path, params string[][] rows)
        {
            // The header is row 1, so the first key row passed in lands on row 2.
            Write(path, new[] { new[] { "CH", "TW", "EN", "KR", "VIE", "TH", "JP" } }.Concat(rows).ToArray());
        }

        private static void Entry(ZipArchive zip, string name, string text)
        {
            // UTF8Encoding(false) writes no byte-order mark ahead of each part's XML declaration.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                writer.Write(text);
        }
    }
}
