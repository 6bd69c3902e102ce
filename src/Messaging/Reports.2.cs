/*
 * Builds report sections from operation list queries and the message log, renders them as chat
 * text, and runs enabled schedules that queue each report part to admins; a second class seeds
 * first-run operation types, templates, schedules and settings. A schedule flows RunDue → Run →
 * BuildParts → Build, then Text and the image renderer, and ends in Queue.Add. Catalog supplies
 * the codes and labels used for part titles and error headings. Defaults mostly writes with INSERT
 * IGNORE, so running it again keeps existing rows, and it then performs one-time migrations of
 * admin lists and change baselines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    public static partial class Reports
    {
        /// <summary>
        /// Lists the three built-in codes first, then each CrystalReports entry (element 0 is the
        /// key, element 1 the label), then one "op:" code per operation type. If OpType.All throws,
        /// the earlier entries are still returned. Keys must stay distinct because BuildParts turns
        /// this list into a dictionary.
        /// </summary>
        public static List<KeyValuePair<string, string>> Catalog()
        {
            var r = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string,string>("summary","ملخص كل العمليات (العدد والمبلغ)"),
                new KeyValuePair<string,string>("top_customers","أكثر الزبائن شراءً"),
                new KeyValuePair<string,string>("messages","الرسائل المرسلة وغير المرسلة"),
            };
            foreach (var c in Integration.CrystalReports.Codes) r.Add(new KeyValuePair<string, string>(c[0], c[1]));
            try
            {
                foreach (var t in OpType.All())
                    r.Add(new KeyValuePair<string, string>("op:" + t.Code, "تفاصيل " + t.Name));
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Chooses the amount column by plain text search of the list SQL. "…total_base AS t…"
        /// gives "total_base", any other text gives "total", and a null ListSql is treated as
        /// empty, which also gives "total".
        /// </summary>
        static string Amount(OpType op)
        {
            string src = op.ListSql ?? string.Empty;
            return src.Contains("total_base") ? "total_base" : "total";
        }

        /// <summary>
        /// Each spec is "name" or "name:type", and only the type "n" makes a decimal column. For
        /// example, "العدد:n" becomes a decimal column named العدد and "الحساب" becomes a string
        /// column. Splitting on ':' cuts a name at its first colon.
        /// </summary>
        static DataTable Table(params string[] cols)
        {
            var t = new DataTable();
            foreach (var c in cols)
            {
                string[] p = c.Split(':');
                t.Columns.Add(p[0], p.Length > 1 && p[1] == "n" ? typeof(decimal) : typeof(string));
            }
            return t;
        }

        /// <summary>
        /// Adds sections in the order of codes, so one code can add at most one section and a code
        /// no branch handles adds none. Dates are filtered half-open, from inclusive and to
        /// exclusive. An exception in one code becomes a one-cell error section, and the loop then
        /// continues with the next code.
        /// </summary>
        public static ReportResult Build(string title, IEnumerable<string> codes, DateTime from, DateTime to, string periodLabel)
        {
            var rep = new ReportResult { Title = title, Period = periodLabel };
            var ops = OpType.All();
            foreach (string code in codes)
            {
                try
                {
                    // External report codes are checked before the built-in names, so an external
                    // code equal to "summary" would take its place.
                    if (Integration.CrystalReports.Has(code))
                    {
                        Integration.CrystalReports.Build(code, rep, from, to);
                        continue;
                    }
                    if (code == "summary")
                    {
                        var t = Table("العملية", "العدد:n", "المبلغ:n");
                        foreach (var op in ops.Where(o => o.Ready))
                        {
                            // The list query is wrapped as a subquery, and trailing semicolons are
                            // stripped because one inside the parentheses would break the outer
                            // statement. The query must expose a `date` column and the column
                            // chosen by Amount.
                            string inner = op.ListSql.Trim().TrimEnd(';');
                            DataRow r = Db.Crystal.Query("SELECT COUNT(*) AS n, SUM(q.`" + Amount(op) + "`) AS s FROM (\n" + inner + "\n) q WHERE q.`date` >= ? AND q.`date` < ?",
                                from, to).Rows[0];
                            t.Rows.Add(op.Name, Db.L(r["n"]), Db.L(r["s"]));
                        }
                        rep.Sections.Add(new ReportSection { Title = "ملخص العمليات", Table = t }); continue;
                    }
                    if (code == "top_customers")
                    {
                        // Maps the customer text to {invoice count, amount} summed over every
                        // ready sale-role operation, so a customer found in several sale types
                        // gets combined totals.
                        var agg = new Dictionary<string, decimal[]>();
                        foreach (var op in ops.Where(o => o.Ready && Integration.CrystalPreset.Role(o.Code) == "sale"))
                        {
                            string inner = op.ListSql.Trim().TrimEnd(';');
                            DataTable d = Db.Crystal.Query("SELECT q.`customer` AS c, COUNT(*) AS n, SUM(q.`" + Amount(op) + "`) AS s FROM (\n" + inner
                                + "\n) q WHERE q.`date` >= ? AND q.`date` < ? GROUP BY q.`customer`", from, to);
                            foreach (DataRow r in d.Rows)
                            {
                                // A NULL customer converts to an empty string, so all rows without
                                // a customer merge into one entry.
                                string c = Convert.ToString(r["c"]);
                                if (!agg.ContainsKey(c)) agg[c] = new[] { 0m, 0m };
                                agg[c][0] += Db.L(r["n"]);
                                agg[c][1] += Db.L(r["s"]);
                            }
                        }
                        var t = Table("الزبون", "الفواتير:n", "المبلغ:n");
                        // Keeps the ten customers with the highest summed amount.
                        foreach (var kv in agg.OrderByDescending(x => x.Value[1]).Take(10))
                            t.Rows.Add(kv.Key, kv.Value[0], kv.Value[1]);
                        rep.Sections.Add(new ReportSection { Title = "أكثر الزبائن شراءً", Table = t }); continue;
                    }
                    if (code == "messages")
                    {
                        var t = Table("العملية", "مرسلة:n", "فشلت:n", "منتظرة:n");
                        var names = ops.ToDictionary(o => o.Code, o => o.Name);
                        // Groups by op_code, falling back to kind when op_code is NULL. Each
                        // boolean SUM counts the matching rows, and failed and skipped messages
                        // are counted together.
                        DataTable d = Db.App.Query(@"SELECT IFNULL(op_code, kind) AS op, SUM(status='sent') AS s, SUM(status='failed' OR status='skipped') AS f, SUM(status='pending') AS p
                                                             FROM messages WHERE created_at >= ? AND created_at < ? GROUP BY IFNULL(op_code, kind)", from, to);
                        foreach (DataRow r in d.Rows)
                        {
                            string op = Convert.ToString(r["op"]);
                            // The label comes from the operation names first, then the fixed
                            // message kinds, and otherwise the raw group value.
                            t.Rows.Add(names.ContainsKey(op) ? names[op] : op == "report" ? "التقارير" : op == "test" ? "رسائل تجريبية" : op == "bulk" ? "رسائل جماعية" :
                                op == "remind" ? "تذكير بالدين" : op == "statement" ? "كشف حساب" : op == "alert" ? "تنبيهات الإدارة" : op,
                                Db.L(r["s"]), Db.L(r["f"]), Db.L(r["p"]));
                        }
                        rep.Sections.Add(new ReportSection { Title = "الرسائل", Table = t }); continue;
                    }
                    if (code.StartsWith("op:"))
                    {
                        // The text after "op:" must match a ready operation; an unknown or unready
                        // one adds no section at all.
                        OpType op = ops.FirstOrDefault(o => o.Code == code.Substring(3) && o.Ready);
                        if (op == null) continue;
                        var t = Table("الرقم", "الحساب", "المبلغ:n");
                        // Shows at most the 40 earliest rows in the period, ordered by date.
                        DataTable d = Db.Crystal.Query("SELECT * FROM (\n" + op.ListSql.Trim().TrimEnd(';') + "\n) q WHERE q.`date` >= ? AND q.`date` < ? ORDER BY q.`date` LIMIT 40", from, to);
                        foreach (DataRow r in d.Rows) t.Rows.Add(Templates.Col(r, "no"), Templates.Col(r, "customer"), Db.L(Templates.Get(r, Amount(op))));
                        rep.Sections.Add(new ReportSection { Title = op.Name, Table = t });
                    }
                }
                catch (Exception ex)
                {
                    var t = Table("خطأ"); t.Rows.Add(ex.Message);
                    // Rebuilds the catalog only to find a readable title, and falls back to the
                    // raw code.
                    string nm = Catalog().FirstOrDefault(c => c.Key == code).Value;
                    rep.Sections.Add(new ReportSection { Title = nm ?? code, Table = t });
                }
            }
            return rep;
        }

        /// <summary>
        /// The header holds the title, the period with the schedule name when one is set, and the
        /// shop name when it is non-empty. Each row becomes one bullet. The first column is always
        /// shown without a label, and every other column is shown as "name: value" only when its
        /// formatted value is non-empty. Empty tables print a single "none" line.
        /// </summary>
        public static string Text(ReportResult rep)
        {
            var sb = new StringBuilder();
            sb.AppendLine("📊 *" + rep.Title + "*");
            sb.AppendLine(rep.Period + (string.IsNullOrEmpty(rep.Schedule) ? string.Empty : "  ·  " + rep.Schedule));
            string shop = Db.Setting("ShopName", string.Empty);
            if (shop != string.Empty) sb.AppendLine(shop);
            foreach (ReportSection sec in rep.Sections)
            {
                sb.AppendLine().AppendLine("*" + sec.Title + "*");
                if (sec.Table.Rows.Count == 0) { sb.AppendLine("لا يوجد"); continue; }
                foreach (DataRow r in sec.Table.Rows)
                {
                    var cells = sec.Table.Columns.Cast<DataColumn>().Where(c => c.Ordinal == 0 || Templates.Format(c.ColumnName, r[c]) != string.Empty)
                        .Select(c => c.Ordinal == 0 ? Templates.Format(c.ColumnName, r[c]) : c.ColumnName + ": " + Templates.Format(c.ColumnName, r[c]));
                    sb.AppendLine("• " + string.Join("  |  ", cells));
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns today's due moment, or null when the schedule does not fire today. An
        /// unparseable at_time defaults to 23:00, and any freq other than weekly or monthly behaves
        /// as daily.
        /// </summary>
        static DateTime? DueTime(DataRow s, DateTime now)
        {
            TimeSpan at;
            if (!TimeSpan.TryParse(Convert.ToString(s["at_time"]), CultureInfo.InvariantCulture, out at)) at = new TimeSpan(23, 0, 0);
            DateTime due = now.Date + at;
            string freq = (string)s["freq"];
            // weekday is compared with DayOfWeek's numbering, which starts at Sunday = 0.
            if (freq == "weekly" && (int)now.DayOfWeek != (int)Db.L(s["weekday"])) return null;
            if (freq == "monthly")
            {
                // monthday is clamped to the range 1 to the month's length. For example, 31 in a
                // 30-day month fires on the 30th, and 0 fires on the 1st.
                int md = Math.Max(1, Math.Min((int)Db.L(s["monthday"]), DateTime.DaysInMonth(now.Year, now.Month)));
                if (now.Day != md) return null;
            }
            return due;
        }

        public static void RunDue()
        {
            DateTime now = DateTime.Now;
            foreach (DataRow s in Db.App.Query("SELECT * FROM schedules WHERE enabled=1").Rows)
            {
                DateTime? due = DueTime(s, now);
                // Because due is always on today's date, the run window is from due until the
                // earlier of due + 12h and midnight. A 08:00 schedule can run 08:00–20:00, while
                // one at 23:30 can run only 23:30–23:59.
                if (due == null || now < due.Value || (now - due.Value).TotalHours > 12) continue;
                // A last_run at or after due means this occurrence has already run.
                if (!(s["last_run"] is DBNull) && Convert.ToDateTime(s["last_run"]) >= due.Value) continue;
                try { Run(s); }
                catch (Exception ex) { Db.Log("error", "التقرير " + s["name"] + ": " + ex.Message); }
                // last_run is stamped even when Run threw, so a failed report is logged and not
                // retried until the next occurrence.
                Db.App.Exec("UPDATE schedules SET last_run=NOW() WHERE id=?", Convert.ToInt32(s["id"]));
            }
        }

        /// <summary>
        /// Builds one ReportResult per code so each code is sent as its own message titled with its
        /// catalog label. Parts with no sections, such as unknown or unready codes, are dropped.
        /// </summary>
        public static List<ReportResult> BuildParts(string scheduleName, IEnumerable<string> codes,
            DateTime from, DateTime to, string periodLabel)
        {
            var map = Catalog().ToDictionary(c => c.Key, c => c.Value);
            var parts = new List<ReportResult>();
            foreach (string code in codes)
            {
                string label = map.ContainsKey(code) ? map[code] : code;
                ReportResult one = Build(label, new[] { code }, from, to, periodLabel);
                if (one.Sections.Count == 0) continue;
                one.Schedule = scheduleName;
                parts.Add(one);
            }
            return parts;
        }

        /// <summary>
        /// Period fills from, to and the label from the schedule's freq. With a non-empty
        /// recipients list, only those active admin ids receive the report; otherwise active admins
        /// whose reports flag is 1 receive it. Admins whose phone normalizes to null are skipped.
        /// Returns the number of queued messages, which is parts × recipients.
        /// </summary>
        public static int Run(DataRow s)
        {
            DateTime from, to; string label;
            Period((string)s["freq"], DateTime.Now, out from, out to, out label);
            var parts = BuildParts((string)s["name"], Db.Set(s["reports"] as string), from, to, label);
            string fmt = (string)s["format"];
            var ids = Db.Set(s["recipients"] as string);
            var people = Db.App.Query("SELECT id, name, phone, reports FROM admins WHERE active=1").Rows.Cast<DataRow>()
                .Where(a => ids.Count > 0 ? ids.Contains(Convert.ToString(a["id"])) : Db.L(a["reports"]) == 1L)
                .Select(a => new { Name = (string)a["name"], Phone = Phone.Normalize(a["phone"] as string) })
                .Where(a => a.Phone != null).ToList();
            int n = 0;
            foreach (ReportResult rep in parts)
            {
                // "image" suppresses the text, "text" suppresses the image, and any other format,
                // such as "both", renders both.
                string text = fmt == "image" ? string.Empty : Text(rep);
                byte[] img = fmt == "text" ? null : Rendering.Imaging.Report(rep);
                foreach (var p in people)
                {
                    // Each message is queued as pending, with the schedule id attached.
                    Queue.Add("report", null, null, (string)s["name"] + " — " + rep.Title, "admin", p.Name, p.Phone,
                        fmt, text, img, "pending", null, Convert.ToInt32(s["id"]));
                    n++;
                }
            }
            return n;
        }
    }

    /// <summary>بيانات أول تشغيل: قوالب كل العمليات والأحداث ولوحة المدير ومهام التقارير.</summary>
    public static class Seed
    {
        public const string DefaultFormat = "both";

        public const string ServiceUrl = "https://send.example";

        /// <summary>
        /// Operation codes and names seeded only when the external source is not detected.
        /// </summary>
        static readonly string[][] Ops =
        {
            new[]{"sale","فاتورة مبيع"}, new[]{"sale_return","مرتجع مبيع"},
            new[]{"purchase","فاتورة شراء"}, new[]{"purchase_return","مرتجع شراء"},
            new[]{"receipt","سند قبض"}, new[]{"payment","سند صرف"},
            new[]{"sale_order","طلبية مبيع"}, new[]{"sale_offer","عرض سعر"},
        };
        /// <summary>
        /// Maps the code through Role. Invoice-like roles are sales, purchases, their returns, any
        /// *_order or *_offer, and stock.
        /// </summary>
        public static bool IsInvoice(string op)
        {
            string role = Integration.CrystalPreset.Role(op);
            return role == "sale" || role == "purchase" || role == "sale_return" || role == "purchase_return" ||
                   role.EndsWith("_order") || role.EndsWith("_offer") || role == "stock";
        }

        /// <summary>
        /// new_customer templates are on only for the add event to admins; every other operation
        /// defers to CustomerOn.
        /// </summary>
        public static bool TemplateOn(string op, string ev, string aud)
        {
            if (Integration.CrystalPreset.Role(op) == "new_customer")
                return ev == "add" && aud == "admin";
            return CustomerOn(op, aud);
        }

        /// <summary>
        /// إرسال العمليات يبدأ بوقف تأسيسي: تُرسل فقط عمليات يختارها مدير النظام.
        /// </summary>
        public static bool CustomerOn(string op, string aud)
        {
            return aud == "admin";
        }

        public static void Defaults()
        {
            // هل برنامج كريستال هو مصدر بيانات العمليات؟ (يُكتشف تلقائياً — لا زر)
            bool crystalApp = false;
            // A detection failure leaves crystalApp false, so the built-in operations and
            // templates are seeded instead.
            try { bool crystalOld; crystalApp = Integration.CrystalPreset.Detect(out crystalOld); } catch { }

            // عمليات تأسيسية: موقوفة — يختار مدير النظام ما يرسل فقط.
            int sort = 0;
            // Every seeded type starts disabled, with sort values 0 to 7 following the order of
            // Ops. INSERT IGNORE leaves existing codes untouched.
            if (!crystalApp)
                foreach (var o in Ops)
                    Db.App.Exec("INSERT IGNORE INTO op_types(code, name, enabled, sort) VALUES(?, ?, 0, ?)", o[0], o[1], sort++);

            if (!crystalApp)
                foreach (var o in Ops)
                    foreach (string ev in Names.Events)
                        foreach (string aud in Names.Audiences)
                        {
                            // One template is created per operation × event × audience, and it is
                            // enabled only where CustomerOn allows, which means the admin
                            // audience.
                            bool on = CustomerOn(o[0], aud);
                            Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)",
                                o[0], ev, aud, on ? 1 : 0, DefaultFormat, DefaultBody(o[0], ev, aud));
                        }

            // Schedules are seeded only into an empty table. Only the daily one starts enabled;
            // the weekly and monthly ones are added disabled.
            if (Db.L(Db.App.Scalar("SELECT COUNT(*) FROM schedules")) == 0)
            {
                Db.App.Exec("INSERT INTO schedules(name, enabled, freq, at_time, reports, format) VALUES(?, 1, 'daily', '23:30', ?, 'both')",
                    "التقرير اليومي", "summary,messages");
                Db.App.Exec("INSERT INTO schedules(name, enabled, freq, at_time, weekday, reports, format) VALUES(?, 0, 'weekly', '23:30', 5, ?, 'both')",
                    "التقرير الأسبوعي", "summary,messages");
                Db.App.Exec("INSERT INTO schedules(name, enabled, freq, at_time, monthday, reports, format) VALUES(?, 0, 'monthly', '23:30', 1, ?, 'both')",
                    "التقرير الشهري", "summary,messages");
            }

            // Each setting is inserted only when its key is absent, so values the user has saved
            // are kept.
            foreach (var kv in new Dictionary<string, string>
                             { { "ShopName", "" }, { "CountryCode", "964" }, { "PollSeconds", "20" }, { "SendDelaySeconds", "4" },
                               { "MaxAttempts", "3" }, { "RetryMinutes", "5" }, { "SendingPaused", "0" },
                               { "ApiKey", "" }, { "SessionId", "" }, { "BothAsCaption", "1" } })
                Db.App.Exec("INSERT IGNORE INTO settings(k, v) VALUES(?, ?)", kv.Key, kv.Value);
            foreach (var p in ServicePreset())
            {
                Db.App.Exec("INSERT IGNORE INTO settings(k, v) VALUES(?, ?)", p.Key, p.Value);
                // A preset key is overwritten only when its value is empty or equals one of the
                // listed earlier values, so any other user edit survives.
                Db.App.Exec("UPDATE settings SET v=? WHERE k=? AND (v='' OR v IN ('Authorization: Bearer {key}', 'connected', ?, ?))",
                    p.Value, p.Key, "{\"phone\":\"{phone}\",\"message\":\"{text}\"}", "{\"phone\":\"{phone}\",\"caption\":\"{text}\",\"image\":\"{image_base64}\"}");
            }
            // Reloads the settings so that later reads, such as HashVersion below, see the values
            // just inserted.
            Db.ReloadSettings();

            // إلغاء إن وُجد لمدراء محفوظين قبل هذا الإصدار
            foreach (DataRow a in Db.App.Query("SELECT id, ops FROM admins WHERE ops <> ''").Rows)
            {
                // Converts a kept-operations list into an off list. off is every current operation
                // code not in ops, and clearing ops means each admin is converted once.
                var keep = Db.Set(a["ops"] as string);
                IEnumerable<string> off = OpType.All().Select(o => o.Code).Where(c => !keep.Contains(c));
                Db.App.Exec("UPDATE admins SET ops_off=?, ops='' WHERE id=?", Db.Csv(off), Convert.ToInt32(a["id"]));
            }

            // Runs once per database: it clears every baseline_at and then records version "2", so
            // later calls skip this block.
            if (Db.Setting("HashVersion", string.Empty) != "2")
            {
                Db.App.Exec("UPDATE op_types SET baseline_at=NULL WHERE baseline_at IS NOT NULL");
                Db.SaveSetting("HashVersion", "2");
                Db.Log("info", "تحديث طريقة اكتشاف التعديل: تُحفظ العمليات الحالية بدون رسائل");
            }
            // When the external source is detected, its preset is applied, and a failure is logged
            // rather than thrown.
            if (crystalApp)
                try { Integration.CrystalPreset.Apply(false, false); } catch (Exception ex) { Db.Log("error", "ربط أنواع كريستال: " + ex.Message); }
        }

        /// <summary>
        /// Default sending-service settings. Braced tokens such as {phone}, {text}, {key} and
        /// {image_base64} are placeholders inside the header and body templates.
        /// </summary>
        public static Dictionary<string, string> ServicePreset()
        {
            return new Dictionary<string, string>
            {
                { "SendUrl", "https://send.example/send" }, { "ImageUrl", string.Empty }, { "StatusUrl", "https://send.example/status" },
                { "QrUrl", "https://send.example/qr" }, { "LogoutUrl", "https://send.example/logout" },
                { "Headers", "x-api-key: {key}" },
                { "TextBody", "{\"phone\":\"{phone}\",\"message\":\"{text}\"}" },
                { "ImageBody", "{\"phone\":\"{phone}\",\"message\":\"{text}\",\"image\":\"{image_base64}\"}" },
                { "SuccessContains", "\"success\":true" }, { "ConnectedContains", "\"connected\":true" }
            };
        }

        /// <summary>
        /// Chooses the text by role first, then audience, then event. Braced tokens are
        /// placeholders filled per operation.
        /// </summary>
        public static string DefaultBody(string code, string ev, string aud)
        {
            string role = Integration.CrystalPreset.Role(code);
            if (role == "new_customer")
            {
                if (aud == "admin")
                    return ev == "add" ? "👤 زبون جديد\nالاسم: {الزبون}\nالهاتف: {الهاتف}\nأضافه: {cashier}\n{المحل}"
                        : (ev == "edit" ? "✏️ تعديل بطاقة الزبون {الزبون}" : "🗑️ حُذفت بطاقة الزبون {الزبون}") + "\nالهاتف: {الهاتف}";
                return ev == "add" ? "أهلاً وسهلاً {الزبون} 🌹\nيسعدنا انضمامكم إلى عملاء {المحل}\nستصلكم على هذا الرقم تفاصيل فواتيركم وسنداتكم ورصيدكم أولاً بأول.\nنتشرف بخدمتكم دائماً 🤝"
                     : ev == "edit" ? "عزيزي {الزبون}\nتم تحديث بياناتكم لدى {المحل}" : "عزيزي {الزبون}\nتم إلغاء بطاقتكم لدى {المحل}";
            }
            // Day-close messages for admins share one layout for add and edit; the only difference
            // is an edit marker in the heading.
            if (aud == "admin" && role == "day_close")
                return ev == "delete"
                    ? "🗑️ حُذفت يومية الكاشير {الزبون} بتاريخ {التاريخ}\n{المحل}"
                    : "🔒 إغلاق يومية" + (ev == "edit" ? " (تعديل)" : string.Empty) + "\nالكاشير: {الزبون}\n"
                      + "من: {start}\nإلى: {التاريخ}\nالفواتير: {invoices} ({الرقم})\nالمبيعات: {sales}\nالمرتجعات: {returns}\n"
                      + "الصافي: {المبلغ}\nالنقدي: {المدفوع}\nالآجل: {الباقي}\n{المحل}";
            // Every other admin message uses one generic layout, and only sale and purchase roles
            // add the paid and remaining lines.
            if (aud == "admin")
            {
                string icon = ev == "add" ? "🆕" : ev == "edit" ? "✏️" : "🗑️";
                return icon + " {العملية} — {الحدث}\nالرقم: {الرقم}\nالتاريخ: {التاريخ}\nالحساب: {الزبون}\nالمبلغ: {المبلغ}\n"
                       + (role == "sale" || role == "purchase" ? "الواصل: {المدفوع}\nالمتبقي: {الباقي}\n" : string.Empty) + "المستخدم: {cashier}\n{المحل}";
            }
            // IsInvoice runs Role again, this time on the role value itself.
            bool invoice = IsInvoice(role);
            if (ev == "add" && role == "sale_offer")
                return "عزيزي {الزبون} 🌹\nعرض السعر رقم {الرقم} من {المحل}\nالتاريخ: {التاريخ}\n\n{المواد}\n\nالمجموع: {المبلغ}";
            if (ev == "add" && role == "sale_order")
                return "عزيزي {الزبون} 🌹\nتم تسجيل طلبيتكم رقم {الرقم}\nالتاريخ: {التاريخ}\n\n{المواد}\n\nالمجموع: {المبلغ}\n{المحل}";
            if (ev == "add")
            {
                if (role == "receipt") return "عزيزي {الزبون} 🌹\nتم استلام مبلغ {المبلغ} منكم\n{العملية} رقم {الرقم} بتاريخ {التاريخ}\nرصيدكم الحالي: {الرصيد}\nشكراً لتعاملكم مع {المحل}";
                if (role == "payment") return "عزيزي {الزبون}\nتم دفع مبلغ {المبلغ} لكم\n{العملية} رقم {الرقم} بتاريخ {التاريخ}\n{المحل}";
                if (invoice) return "عزيزي {الزبون} 🌹\nشكراً لتعاملكم مع {المحل}\n{العملية} رقم {الرقم}\nالتاريخ: {التاريخ}\n\n{المواد}\n\nالمبلغ: {المبلغ}\nالواصل: {المدفوع}\nالمتبقي: {الباقي}";
            }
            if (ev == "edit") return "عزيزي {الزبون}\nتم تعديل {العملية} رقم {الرقم}\nالمبلغ بعد التعديل: {المبلغ}" + (invoice ? "\nالمتبقي: {الباقي}" : string.Empty) + "\n{المحل}";
            // Any case not returned above gets the cancellation text, including an add for a role
            // that none of the add branches matched.
            return "عزيزي {الزبون}\nتم إلغاء {العملية} رقم {الرقم} بمبلغ {المبلغ}\n{المحل}";
        }
    }
}
