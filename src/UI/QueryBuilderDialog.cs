/*
 * Builds a SELECT over the tables of Db.Crystal, either for operation records or, when constructed
 * with forLines, for invoice line items. Once the dialog is shown the table names are loaded.
 * Choosing a main table and an optional join table rebuilds every column combo and pre-selects a
 * guessed column for each field by matching column names against keyword lists. Every selection or
 * filter change calls Generate, which rewrites the editable SQL box, so hand edits are replaced on
 * the next change. Try runs the current text into the sample grid, and Validate2 checks the Sql
 * property before the dialog is accepted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Rendering;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    // منشئ استعلام مساعد: يختار جدولاً من كريستال ويربط الأعمدة بخانات واضحة بلغة المستخدم
    public class QueryBuilderDialog : DialogBase
    {
        /// <summary>
        /// True in line-item mode, which selects LineFields, adds the "_link" combo and leaves out
        /// the extra filter box.
        /// </summary>
        readonly bool lines;
        readonly ListBox tables;
        readonly Field search;
        readonly DataGridView sample;
        readonly TextBox sql;

        /// <summary>
        /// Keyed by each field key from Fields plus "_link" in line mode; each combo holds a
        /// prefixed column such as "t.date" or "j.name", or "" for none.
        /// </summary>
        readonly Dictionary<string, Field> map = new Dictionary<string, Field>();
        readonly Field main;
        readonly Field join;
        readonly Field joinFk;
        readonly Field joinKey;
        readonly Field filter;

        /// <summary>
        /// Filled once by LoadTables; FillTables only filters this list and never queries again.
        /// </summary>
        List<string> allTables = new List<string>();
        /// <summary>
        /// Line endings are turned into LF and the text is trimmed, so an empty box yields "",
        /// which Validate2 rejects.
        /// </summary>
        public string Sql { get { return sql.Text.Replace("\r\n", "\n").Trim(); } }

        /// <summary>
        /// Each row holds the key (used as the SQL alias and the map key), the label shown to the
        /// user with * marking a required field, and comma-separated lowercase keywords that Guess
        /// tries in order.
        /// </summary>
        static readonly string[][] OpFields = new[]
        {
            new[]{"id","المعرّف (مفتاح العملية) *","id"},
            new[]{"no","رقم الفاتورة/السند","no,number,num,invoice,bill,code,رقم"},
            new[]{"date","التاريخ *","date,time,تاريخ"},
            new[]{"total","المبلغ","total,amount,net,sum,value,مبلغ,صافي"},
            new[]{"paid","الواصل","paid,cash,received,واصل"},
            new[]{"remain","المتبقي","remain,rest,due,balance_due,باقي"},
            new[]{"notes","الملاحظات","note,remark,memo,desc,ملاحظ"},
            new[]{"customer","اسم الزبون","name,customer,client,account,اسم"},
            new[]{"phone","هاتف الزبون","phone,mobile,tel,whats,هاتف,موبايل"},
            new[]{"balance","رصيد الحساب","balance,رصيد"}
        };
        static readonly string[][] LineFields = new[]
        {
            new[]{"item","اسم المادة *","name,item,product,material,مادة,اسم"},
            new[]{"unit","الوحدة","unit,وحدة"},
            new[]{"qty","الكمية *","qty,quantity,count,كمية"},
            new[]{"price","السعر","price,cost,سعر"},
            new[]{"total","المجموع","total,amount,sum,مجموع"}
        };
        string[][] Fields { get { return lines ? LineFields : OpFields; } }

        public QueryBuilderDialog(bool forLines)
            : base(forLines ? "منشئ استعلام المواد" : "منشئ استعلام العمليات",
                forLines ? "اختر جدول مواد الفاتورة والعمود الذي يربطها بالفاتورة" : "اختر جدول العمليات وأعمدته، وجدول الزبائن إن كان الاسم والهاتف في جدول آخر", 1240, 780, "استخدام الاستعلام", BtnKind.Primary)
        {
            lines = forLines;
            search = Ui.Text(250, "بحث عن جدول"); search.Box.TextChanged += delegate { FillTables(); };
            tables = new ListBox { Dock = DockStyle.Fill, Font = Ui.F, IntegralHeight = false, BorderStyle = BorderStyle.None, RightToLeft = RightToLeft.No };
            tables.SelectedIndexChanged += delegate { ShowSample(); };
            // Setting the main combo raises its SelectedIndexChanged, so a double-click also
            // reloads columns and regenerates; the table must already be in main's items, which
            // LoadTables ensures.
            tables.DoubleClick += delegate { if (tables.SelectedItem != null) main.Cmb.SelectedItem = tables.SelectedItem; };

            var side = new Panel { Dock = DockStyle.Right, Width = Ui.Px(270), BackColor = Ui.Surface, Padding = Ui.Pad(0) };
            // The Fill list is added first and the Top controls after it, because docking lays out
            // later-added controls first: the title ends topmost, then the search box, then the
            // hint, and the list fills the rest.
            side.Controls.Add(tables);
            side.Controls.Add(new Label { Text = "اضغط مرتين لاختياره جدولاً رئيسياً", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FSm) + Ui.Px(6), Font = Ui.FSm, ForeColor = Ui.Muted });
            side.Controls.Add(search);
            search.Dock = DockStyle.Top;
            side.Controls.Add(new Label { Text = "جداول كريستال", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FB) + Ui.Px(4), Font = Ui.FB, ForeColor = Ui.Ink });

            main = Ui.Combo(260); join = Ui.Combo(260);
            joinFk = Ui.Combo(180); joinKey = Ui.Combo(180);
            filter = Ui.Text(360, forLines ? "" : "مثال: t.`type` = 1  (للتفريق بين المبيع والشراء)");
            // Changing a table changes the available columns, so it reloads them before
            // regenerating; the key combos and the filter below only regenerate.
            main.Cmb.SelectedIndexChanged += delegate { LoadCols(); Generate(); };
            join.Cmb.SelectedIndexChanged += delegate { LoadCols(); Generate(); };
            foreach (var f in new[] { joinFk, joinKey }) f.Cmb.SelectedIndexChanged += delegate { Generate(); };
            filter.Box.TextChanged += delegate { Generate(); };

            var h = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Ui.Surface, WrapContents = true, AutoScroll = true };
            h.Controls.Add(Ui.Labeled(lines ? "جدول المواد *" : "جدول العمليات *", main));
            h.Controls.Add(Ui.Labeled(lines ? "جدول أسماء المواد (اختياري)" : "جدول الزبائن (اختياري)", join));
            h.Controls.Add(Ui.Labeled(lines ? "عمود المادة في جدول المواد" : "عمود الزبون في جدول العمليات", joinFk));
            h.Controls.Add(Ui.Labeled(lines ? "مفتاح جدول الأسماء" : "مفتاح جدول الزبائن", joinKey));
            if (lines)
            {
                // Only line mode has this link combo, and LoadCols limits it to main-table
                // columns.
                var l = Ui.Combo(220); map["_link"] = l; l.Cmb.SelectedIndexChanged += delegate { Generate(); };
                h.Controls.Add(Ui.Labeled("عمود رقم الفاتورة (الربط) *", l));
            }
            foreach (var d in Fields)
            {
                var cb = Ui.Combo(200); map[d[0]] = cb; cb.Cmb.SelectedIndexChanged += delegate { Generate(); };
                h.Controls.Add(Ui.Labeled(d[1], cb));
            }
            if (!lines) h.Controls.Add(Ui.Labeled("شرط إضافي (اختياري)", filter));
            foreach (Control c in h.Controls) c.Margin = Ui.Pad(0, 0, 12, 4);

            sample = Ui.Grid();
            sample.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            sample.RightToLeft = RightToLeft.No;
            sql = new TextBox
            {
                Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = new Font("Consolas", 13.333333f * Ui.Scale, FontStyle.Regular, GraphicsUnit.Pixel),
                RightToLeft = RightToLeft.No, BackColor = System.Drawing.Color.FromArgb(250, 251, 252)
            };

            // The sample, mapping and SQL areas share the height 32/44/24 percent.
            var rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Ui.Surface, Margin = Ui.Pad(0) };
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 32));
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 24));
            rows.Controls.Add(Boxed("عينة من الجدول المحدد", sample), 0, 0);
            rows.Controls.Add(Boxed("ربط الأعمدة", h), 0, 1);
            rows.Controls.Add(Boxed("الاستعلام الناتج (يمكن تعديله)", sql), 0, 2);

            Content.Controls.Add(rows);
            Content.Controls.Add(Page.Gap(DockStyle.Right, 14));
            Content.Controls.Add(side);
            Buttons.Controls.Add(Ui.Button("تجربة", BtnKind.Secondary, delegate { Try(); }, 0, "play"));
            // Tables are read on Shown instead of in the constructor, so a failed query is
            // reported while the dialog is visible.
            Shown += delegate { LoadTables(); };
        }

        static Control Boxed(string title, Control inner)
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Padding = Ui.Pad(0, 0, 0, 8) };
            inner.Dock = DockStyle.Fill;
            p.Controls.Add(inner);
            p.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = Ui.LineH(Ui.FSmB) + Ui.Px(4), Font = Ui.FSmB, ForeColor = Ui.AccentDark });
            return p;
        }

        void LoadTables()
        {
            try
            {
                // Takes the first column of each SHOW TABLES row and sorts the names.
                allTables = Db.Crystal.Query("SHOW TABLES").AsEnumerable().Select(r => Convert.ToString(r[0])).OrderBy(x => x).ToList();
                FillTables();
                // A leading "" in the join combo lets the user choose no join; the main combo has
                // no blank entry.
                main.Cmb.Items.Clear(); join.Cmb.Items.Clear(); join.Cmb.Items.Add("");
                foreach (var t in allTables) { main.Cmb.Items.Add(t); join.Cmb.Items.Add(t); }
            }
            catch (Exception ex) { Ui.Info("تعذّر قراءة جداول كريستال:\n" + ex.Message); }
        }
        void FillTables()
        {
            var q = search.Text.Trim().ToLowerInvariant();
            tables.BeginUpdate(); tables.Items.Clear();
            // An empty search shows every table; otherwise it keeps case-insensitive substring
            // matches.
            foreach (var t in allTables) if (q == "" || t.ToLowerInvariant().Contains(q)) tables.Items.Add(t);
            tables.EndUpdate();
        }
        void ShowSample()
        {
            if (tables.SelectedItem == null) return;
            // Shows at most 25 rows, sorted by the first column in descending order.
            try { sample.DataSource = Db.Crystal.Query("SELECT * FROM " + BrineLix.Data.Sql.Q((string)tables.SelectedItem) + " ORDER BY 1 DESC LIMIT 25"); }
            catch (Exception ex) { Ui.Info(ex.Message); }
        }

        List<string> Cols(string table)
        {
            if (string.IsNullOrEmpty(table)) return new List<string>();
            // Names come from the "Field" column of SHOW COLUMNS; any error gives an empty list,
            // so the combos end up empty and no message appears.
            try { return Db.Crystal.Query("SHOW COLUMNS FROM " + BrineLix.Data.Sql.Q(table)).AsEnumerable().Select(r => Convert.ToString(r["Field"])).ToList(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Every map combo is rebuilt as "" followed by t. and j. columns ("_link" gets t. only),
        /// and it keeps its previous choice when that text still exists. For example, moving
        /// between two tables that both have "date" keeps "t.date"; otherwise Guess picks a column.
        /// </summary>
        void LoadCols()
        {
            string t = main.Cmb.SelectedItem as string;
            string j = join.Cmb.SelectedItem as string;
            var mainCols = Cols(t);
            var joinCols = Cols(j);
            Fill(joinFk, mainCols.Select(c => "t." + c), "");
            Fill(joinKey, joinCols.Select(c => "j." + c), "");
            var all = mainCols.Select(c => "t." + c).Concat(joinCols.Select(c => "j." + c)).ToList();
            foreach (var p in map)
            {
                var cur = p.Value.Cmb.SelectedItem as string;
                p.Value.Cmb.Items.Clear(); p.Value.Cmb.Items.Add("");
                foreach (var c in p.Key == "_link" ? mainCols.Select(x => "t." + x) : all) p.Value.Cmb.Items.Add(c);
                if (cur != null && p.Value.Cmb.Items.Contains(cur)) p.Value.Cmb.SelectedItem = cur;
                else p.Value.Cmb.SelectedItem = Guess(p.Key, p.Key == "_link" ? mainCols.Select(x => "t." + x).ToList() : all, j != null && j != "");
            }
            // With a join chosen and no key picked yet, the code prefers j.id and falls back to
            // the first real column, which is index 1 after the blank.
            if (j != null && j != "" && joinKey.Cmb.SelectedIndex <= 0)
                joinKey.Cmb.SelectedItem = joinCols.Select(c => "j." + c).FirstOrDefault(c => c.ToLowerInvariant() == "j.id") ?? (joinKey.Cmb.Items.Count > 1 ? joinKey.Cmb.Items[1] : null);
        }
        /// <summary>
        /// Rebuilds a combo as first plus items, keeping the current choice if it is still listed
        /// and otherwise selecting first.
        /// </summary>
        static void Fill(Field f, IEnumerable<string> items, string first)
        {
            var cur = f.Cmb.SelectedItem as string;
            f.Cmb.Items.Clear(); f.Cmb.Items.Add(first);
            foreach (var i in items) f.Cmb.Items.Add(i);
            f.Cmb.SelectedItem = cur != null && f.Cmb.Items.Contains(cur) ? cur : first;
        }
        /// <summary>
        /// For "_link", picks the first column containing invoice, bill, master or header, or
        /// ending in _id without "item". With a join, customer, phone and balance search only j.
        /// columns and every other field searches only t. columns. For each keyword in order, an
        /// exact name beats a containing name, but an earlier keyword's partial match beats a later
        /// keyword's exact one. For example, total with t.amount and t.total_net returns
        /// t.total_net.
        /// </summary>
        string Guess(string key, List<string> cols, bool hasJoin)
        {
            if (key == "_link") return cols.FirstOrDefault(c => { var x = c.ToLowerInvariant(); return x.Contains("invoice") || x.Contains("bill") || x.Contains("master") || x.Contains("header") || (x.EndsWith("_id") && !x.Contains("item")); }) ?? "";
            var field = Fields.FirstOrDefault(x => x[0] == key);
            if (field == null) return "";
            var parts = field[2].Split(',');
            var pool = cols;
            if (hasJoin && (key == "customer" || key == "phone" || key == "balance")) pool = cols.Where(c => c.StartsWith("j.")).ToList();
            else if (hasJoin) pool = cols.Where(c => c.StartsWith("t.")).ToList();
            // The id field ignores keywords and takes the first column named exactly id.
            if (key == "id") return pool.FirstOrDefault(c => c.ToLowerInvariant().EndsWith(".id")) ?? "";
            foreach (var p in parts)
            {
                // Substring(2) drops the "t." or "j." prefix before the name is compared.
                var exact = pool.FirstOrDefault(c => c.Substring(2).ToLowerInvariant() == p);
                if (exact != null) return exact;
                var part = pool.FirstOrDefault(c => c.Substring(2).ToLowerInvariant().Contains(p));
                if (part != null) return part;
            }
            return "";
        }

        /// <summary>
        /// Keeps the two-character alias prefix and quotes the rest with Sql.Q, so "t.date" becomes
        /// t. plus the quoted date; a blank choice gives null, which callers skip.
        /// </summary>
        static string Ref(string c) { return string.IsNullOrEmpty(c) ? null : c.Substring(0, 2) + BrineLix.Data.Sql.Q(c.Substring(2)); }

        /// <summary>
        /// Does nothing until a main table is chosen. Each mapped field becomes "ref AS key" and
        /// unmapped fields are left out. The LEFT JOIN is added only when a join table and both key
        /// combos are past the blank entry. Line mode filters on link = {id}, a placeholder that
        /// Try replaces; operation mode wraps the free-text filter in parentheses.
        /// </summary>
        void Generate()
        {
            string t = main.Cmb.SelectedItem as string;
            if (string.IsNullOrEmpty(t)) return;
            string j = join.Cmb.SelectedItem as string;
            var sb = new System.Text.StringBuilder("SELECT\n");
            var sel = new List<string>();
            foreach (var d in Fields)
            {
                var r = Ref(map[d[0]].Cmb.SelectedItem as string);
                if (r != null) sel.Add("  " + r + " AS " + BrineLix.Data.Sql.Q(d[0]));
            }
            sb.Append(string.Join(",\n", sel));
            sb.Append("\nFROM ").Append(BrineLix.Data.Sql.Q(t)).Append(" t");
            if (!string.IsNullOrEmpty(j) && joinFk.Cmb.SelectedIndex > 0 && joinKey.Cmb.SelectedIndex > 0)
                sb.Append("\nLEFT JOIN ").Append(BrineLix.Data.Sql.Q(j)).Append(" j ON ").Append(Ref((string)joinKey.Cmb.SelectedItem)).Append(" = ").Append(Ref((string)joinFk.Cmb.SelectedItem));
            var where = new List<string>();
            if (lines)
            {
                var l = Ref(map["_link"].Cmb.SelectedItem as string);
                if (l != null) where.Add(l + " = {id}");
            }
            else if (filter.Text.Trim() != "") where.Add("(" + filter.Text.Trim() + ")");
            if (where.Count > 0) sb.Append("\nWHERE ").Append(string.Join(" AND ", where));
            // A multiline TextBox needs CRLF to show line breaks; the Sql property converts them
            // back.
            sql.Text = sb.ToString().Replace("\n", "\r\n");
        }

        /// <summary>
        /// In line mode, {id} becomes the link value from the main-table row with the greatest
        /// first column, quoted with any single quotes doubled. Operation mode wraps the query,
        /// sorts by the `date` alias and keeps 25 rows, so the date field must be mapped; otherwise
        /// the database error appears in the info box.
        /// </summary>
        void Try()
        {
            try
            {
                var s = Sql;
                if (lines)
                {
                    var l = map["_link"].Cmb.SelectedItem as string;
                    if (string.IsNullOrEmpty(l)) { Ui.Info("اختر عمود رقم الفاتورة"); return; }
                    var last = Db.Crystal.Scalar("SELECT " + Ref(l) + " FROM " + BrineLix.Data.Sql.Q((string)main.Cmb.SelectedItem) + " t ORDER BY 1 DESC LIMIT 1");
                    s = s.Replace("{id}", "'" + Convert.ToString(last).Replace("'", "''") + "'");
                }
                else s = "SELECT * FROM (\n" + s + "\n) q ORDER BY q.`date` DESC LIMIT 25";
                // The results replace the table sample in the same grid.
                sample.DataSource = Db.Crystal.Query(s);
            }
            catch (Exception ex) { Ui.Info("خطأ في الاستعلام:\n" + ex.Message); }
        }

        /// <summary>
        /// Operation mode also requires id and date to be past the blank entry; line mode checks
        /// only that the SQL is not empty.
        /// </summary>
        protected override bool Validate2()
        {
            if (Sql == "") { Ui.Info("اختر الجدول والأعمدة أولاً"); return false; }
            if (!lines && (map["id"].Cmb.SelectedIndex <= 0 || map["date"].Cmb.SelectedIndex <= 0)) { Ui.Info("المعرّف والتاريخ أساسيان"); return false; }
            return true;
        }
    }
}
