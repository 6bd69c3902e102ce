/*
 * Reads the first sheet of a spreadsheet, or a CSV/text file, into rows of strings for the
 * contact import. .xlsx, .xlsm and .xls go through ExcelDataReader; .csv and .txt are parsed here.
 * Empty rows are dropped and trailing empty cells trimmed, so rows may differ in length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;

namespace BrineLix.Rendering
{
    /// <summary>
    /// قراءة ملف Excel أو CSV صفوفاً من النصوص.
    /// </summary>
    public static class SheetReader
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static List<string[]> Read(string path)
        {
            string ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
            List<string[]> rows = ext == ".csv" || ext == ".txt" ? Csv(File.ReadAllBytes(path)) : Excel(path);
            var result = new List<string[]>();
            foreach (string[] r in rows)
            {
                int n = r.Length;
                while (n > 0 && r[n - 1] == string.Empty) n--;
                if (n > 0) result.Add(n == r.Length ? r : r.Take(n).ToArray());
            }
            return result;
        }

        private static List<string[]> Excel(string path)
        {
            var rows = new List<string[]>();
            // ReadWrite sharing lets the file be read while Excel still has it open.
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader r = ExcelReaderFactory.CreateReader(fs))
            {
                while (r.Read())
                {
                    var cells = new string[r.FieldCount];
                    for (int i = 0; i < cells.Length; i++) cells[i] = Cell(r.GetValue(i));
                    rows.Add(cells);
                }
            }
            return rows;
        }

        /// <summary>
        /// Numbers as plain digits (a phone stored as 7701234567 must not read 7.7E+09), dates as
        /// yyyy-MM-dd.
        /// </summary>
        private static string Cell(object v)
        {
            if (v == null || v is DBNull) return string.Empty;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd", Inv);
            if (v is double)
            {
                double d = (double)v;
                return Math.Abs(d) < 7.9e27 ? ((decimal)d).ToString("0.##########", Inv) : d.ToString("R", Inv);
            }
            return Convert.ToString(v, Inv).Trim();
        }

        /// <summary>
        /// UTF-8 with or without a BOM, UTF-16 with a BOM (Excel's "Unicode text"), otherwise the
        /// system ANSI code page.
        /// </summary>
        private static string Decode(byte[] b)
        {
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
            try { return new UTF8Encoding(false, true).GetString(b, skip, b.Length - skip); }
            catch (DecoderFallbackException) { return Encoding.Default.GetString(b); }
        }

        /// <summary>
        /// The delimiter among comma, semicolon and tab that occurs most often outside quotes in
        /// the first lines; comma when none occurs.
        /// </summary>
        private static char Delimiter(string text)
        {
            int[] count = new int[3];
            string cand = ",;\t";
            bool q = false;
            int lines = 0;
            foreach (char ch in text)
            {
                if (ch == '"') q = !q;
                else if (!q && ch == '\n' && ++lines >= 50) break;
                else if (!q && cand.IndexOf(ch) >= 0) count[cand.IndexOf(ch)]++;
            }
            int best = 0;
            for (int i = 1; i < 3; i++) if (count[i] > count[best]) best = i;
            return cand[best];
        }

        /// <summary>
        /// Quoted fields may hold the delimiter, line breaks and doubled quotes.
        /// </summary>
        private static List<string[]> Csv(byte[] data)
        {
            string text = Decode(data);
            char sep = Delimiter(text);
            var rows = new List<string[]>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool q = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (q)
                {
                    if (ch != '"') cell.Append(ch);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else q = false;
                }
                else if (ch == '"' && string.IsNullOrWhiteSpace(cell.ToString())) { cell.Clear(); q = true; }
                else if (ch == sep) { row.Add(cell.ToString().Trim()); cell.Clear(); }
                else if (ch == '\r' || ch == '\n')
                {
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString().Trim());
                    cell.Clear();
                    rows.Add(row.ToArray());
                    row.Clear();
                }
                else cell.Append(ch);
            }
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString().Trim()); rows.Add(row.ToArray()); }
            return rows;
        }
    }
}
