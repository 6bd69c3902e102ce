/*
 * Writes .xlsx files through MiniExcel. Each Sheet becomes one right-to-left worksheet: row 1 is
 * the title, row 2 the headers, then the rows. Values keep their types, so numbers stay numeric;
 * null, DBNull and empty text become empty cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiniExcelLibs;
using MiniExcelLibs.Attributes;
using MiniExcelLibs.OpenXml;

namespace BrineLix.Rendering
{
    /// <summary>
    /// إنشاء ملف Excel من ورقة أو أكثر.
    /// </summary>
    public static class SheetWriter
    {
        public class Sheet
        {
            public string Name;
            public string Title;
            public string[] Headers;
            public List<object[]> Rows = new List<object[]>();
        }

        public static byte[] Build(params Sheet[] sheets)
        {
            var book = new Dictionary<string, object>();
            var widths = new List<DynamicExcelColumn>();
            int no = 0;
            foreach (Sheet s in (sheets ?? new Sheet[0]).Where(x => x != null))
            {
                List<object[]> data = new List<object[]> { new object[] { s.Title }, s.Headers ?? new object[0] };
                data.AddRange(s.Rows.Select(r => r ?? new object[0]));
                int cols = Math.Max(1, data.Max(r => r.Length));
                // Keys are unique across sheets because the column widths are one list for the
                // whole book. MiniExcel takes the columns from the first row's keys, so every row
                // carries all of them.
                string prefix = "s" + (no++) + "c";
                var rows = data.Select(r =>
                {
                    var d = new Dictionary<string, object>();
                    for (int i = 0; i < cols; i++) d[prefix + i] = i < r.Length ? Cell(r[i]) : null;
                    return d;
                }).ToList();
                // Widths follow the headers and rows, not the title, which may run across the
                // columns.
                for (int i = 0; i < cols; i++)
                {
                    int len = data.Skip(1).Select(r => i < r.Length && r[i] != null ? Convert.ToString(r[i]).Length : 0).DefaultIfEmpty(0).Max();
                    widths.Add(new DynamicExcelColumn(prefix + i) { Width = Math.Min(60, Math.Max(8, len + 3)) });
                }
                book[SheetName(s.Name, book)] = rows;
            }
            if (book.Count == 0) book["Sheet1"] = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "c0", null } } };
            var cfg = new OpenXmlConfiguration { TableStyles = TableStyles.None, AutoFilter = false, RightToLeft = true, FreezeRowCount = 2, DynamicColumns = widths.ToArray() };
            using (var ms = new MemoryStream())
            {
                ms.SaveAs(book, false, "Sheet1", ExcelType.XLSX, cfg);
                return ms.ToArray();
            }
        }

        private static object Cell(object v)
        {
            return v == null || v is DBNull || (v is string && (string)v == string.Empty) ? null : v;
        }

        /// <summary>
        /// Excel allows 31 characters without : \ / ? * [ ], unique within the book.
        /// </summary>
        private static string SheetName(string name, Dictionary<string, object> book)
        {
            string n = new string((name ?? string.Empty).Where(c => ":\\/?*[]".IndexOf(c) < 0).ToArray()).Trim().Trim('\'');
            if (n == string.Empty) n = "Sheet" + (book.Count + 1);
            if (n.Length > 31) n = n.Substring(0, 31);
            string u = n;
            for (int i = 2; book.Keys.Any(k => string.Equals(k, u, StringComparison.OrdinalIgnoreCase)); i++)
            {
                string tail = " " + i;
                u = (n.Length + tail.Length > 31 ? n.Substring(0, 31 - tail.Length) : n) + tail;
            }
            return u;
        }
    }
}
