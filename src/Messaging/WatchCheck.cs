/*
 * Builds a plain-text diagnostic report on why messages for an operation type may not be going
 * out. It appends sections in a fixed order: service heartbeat and poll settings, sending numbers
 * with their last-day counts, subscription, the Crystal database connection, synced branches, then
 * one block per operation type. Each section has its own try, so a failure becomes a report line
 * and the later sections still run. Per-type blocks rebuild the same watch window and use the same
 * Watcher.WrapSince query as the polling service, then compare the result with the snapshots the
 * service stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;

namespace BrineLix.Messaging
{
	// تشخيص مراقبة العمليات: لماذا لا تُرسَل رسائل نوعٍ ما.
	// يفحص حالة الخدمة وأرقام الإرسال وقاعدة كريستال ثم يُنفّذ استعلام كل نوع
	// (كاملاً وداخل فترة المراقبة) ويذكر لكل عملية إن كانت الخدمة رأتها أم لا.
	public static class WatchCheck
	{
		/// <summary>
		/// Returns the whole report. It stops early only when the operation types cannot be listed,
		/// and then the log section is left out.
		/// </summary>
		public static string Report()
		{
			var sb = new StringBuilder();
			Action<string> add = x => sb.AppendLine(x);
			var now = DateTime.Now;
			add("فحص مراقبة العمليات · " + now.ToString("yyyy/MM/dd HH:mm:ss") + " · البرنامج " + AppInfo.Version);
			add(string.Empty);

			// الخدمة
			try
			{
				// Reloads settings first so the reads below use freshly loaded stored values.
				Db.ReloadSettings();
				var beat = Engine.Heartbeat();
				// A heartbeat older than 2 minutes is shown as stopped, with the whole minutes
				// elapsed; for a beat at 10:00 and now 10:05:30 it shows 5.
				add("الخدمة: " + (beat == null ? "لم تعمل أبداً على هذه القاعدة ✗" : "آخر نبضة " + beat.Value.ToString("HH:mm:ss") + (((now - beat.Value).TotalMinutes > 2) ? " (متوقفة منذ " + (int)(now - beat.Value).TotalMinutes + " دقيقة ✗)" : " ✓")));
				add("إصدار الخدمة: " + Or(Db.Setting("ServiceVersion", string.Empty), "غير معروف (الخدمة أقدم من 3.0.6 أو لم تبدأ بعد التحديث ✗)"));
				var poll = Db.Setting("LastPoll", string.Empty);
				if (poll == string.Empty)
					add("آخر فحص للعمليات: لا يوجد (الخدمة أقدم من 3.0.6 أو لم تفحص بعد)");
				else
				{
					// LastPoll holds "time|readyCount|failedCount", or "time|off" when watching is
					// off; any missing part is shown as "?".
					var p = poll.Split('|');
					if (p.Length > 1 && p[1] == "off")
						add("آخر فحص للعمليات: " + p[0] + " — المراقبة متوقفة (الاشتراك أو قاعدة كريستال كما تقرأها الخدمة) ✗");
					else
						add("آخر فحص للعمليات: " + p[0] + " · أنواع جاهزة: " + (p.Length > 1 ? p[1] : "?") + " · فشل فحصها: " + (p.Length > 2 ? p[2] : "?"));
				}
				// The interval shown is floored at 5 seconds and defaults to 20, so a stored 3 is
				// reported as 5.
				add("مدة الفحص: كل " + Math.Max(5, Db.SettingInt("PollSeconds", 20)) + " ثانية · الإرسال " + (Db.SettingBool("SendingPaused", false) ? "موقوف مؤقتاً ✗" : "يعمل"));
			}
			catch (Exception ex) { add("الخدمة: تعذّر الفحص: " + ex.Message); }

			// أرقام الإرسال
			try
			{
				string detail;
				// Status gives true for linked, false for not linked, or null for unknown; a null
				// key asks about the main number.
				var main = Sender.Status(null, out detail);
				add("رقم الإدارة (الرئيسي): " + (main == true ? "مربوط ✓" : (main == false ? "غير مربوط ✗" : "غير معروف")) + " · " + detail);
				if (Sender.CampaignKey == string.Empty)
					add("رقم الزبائن: غير مضاف (كل الرسائل من الرقم الرئيسي)");
				else
				{
					var camp = Sender.Status(Sender.CampaignKey, out detail);
					// Also flags a campaign key that equals the trimmed main ApiKey.
					add("رقم الزبائن: " + (camp == true ? "مربوط ✓ (رسائل الزبائن والجماعية منه)" : "غير مربوط ✗ (رسائل الزبائن تُرسل من الرقم الرئيسي)") + " · " + detail
						+ (Sender.CampaignKey == Db.Setting("ApiKey", string.Empty).Trim() ? " · ✗ مفتاحه نفس مفتاح الرقم الرئيسي" : string.Empty));
				}
				// Counts sent messages of the last day, grouped by audience and by a route label
				// derived from via.
				var sent = Db.App.Query("SELECT audience, IF(IFNULL(via,'')='camp','الزبائن',IF(via='sms','SMS','الرئيسي')) v, COUNT(*) n FROM messages WHERE status='sent' AND sent_at >= NOW() - INTERVAL 1 DAY GROUP BY audience, v");
				if (sent.Rows.Count > 0)
					add("المرسل آخر 24 ساعة: " + string.Join(" · ", sent.Rows.Cast<DataRow>().Select(r =>
						(Convert.ToString(r["audience"]) == "admin" ? "للإدارة" : Convert.ToString(r["audience"]) == "customer" ? "للزبائن" : Convert.ToString(r["audience"]))
						+ " من رقم " + r["v"] + ": " + r["n"])));
			}
			catch (Exception ex) { add("أرقام الإرسال: " + ex.Message); }

			// الاشتراك
			try
			{
				var st = License.Current;
				add("الاشتراك: " + (st == null ? "غير مقروء ✗" : ((st.Active ? "مفعّل" : "غير مفعّل ✗") + " · رسائل كريستال: " + (License.Crystal ? "نعم ✓" : "لا ✗") + " · صالح: " + (License.Usable() ? "نعم" : "لا ✗"))));
			}
			catch (Exception ex) { add("الاشتراك: " + ex.Message); }

			// قاعدة كريستال
			var cdb = Config.Get("CrystalDb", string.Empty);
			// Shows the configured server and port, or the defaults when they are unset.
			add("قاعدة كريستال: " + Config.Get("CrystalServer", "127.0.0.1") + " : " + Config.Get("CrystalPort", "3309") + " / " + Or(cdb, ""));
			try
			{
				// Asks the server about itself, so the report names the MariaDB instance that
				// actually answered.
				var self = Db.Crystal.Query(
					"SELECT DATABASE() d, NOW() n, @@version v, @@port p, @@datadir dd, @@hostname h, @@basedir bd");
				var r = self.Rows[0];
				var dbNow = Convert.ToDateTime(r["n"]);
				// Flags a server clock more than 10 minutes away from this machine's clock in
				// either direction.
				add("الاتصال بكريستال: ✓ · وقت السيرفر " + dbNow.ToString("yyyy/MM/dd HH:mm") + (Math.Abs((dbNow - now).TotalMinutes) > 10 ? " (يختلف عن وقت هذا الجهاز ✗)" : string.Empty) + " · MariaDB " + r["v"]);
				add("سيرفر MariaDB المتصل به: الجهاز " + r["h"] + " · المنفذ " + r["p"]
					+ " · مجلد البيانات " + r["dd"] + " · مجلد البرنامج " + r["bd"]);
				add("نسخة كريستال: " + ((CrystalCompat.IsOld(Db.Crystal, cdb)) ? "التحديث القديم (tbl_gl / tbl_item)" : "التحديث الجديد"));
			}
			catch (Exception ex) { add("الاتصال بكريستال: ✗ " + ex.Message); }

			// فروع متزامنة
			try
			{
				add("فروع متزامنة: " + (Sync.On ? "نعم، هذا الفرع " + Sync.Local + " (العمليات من فروع أخرى لا تُرسل من هنا)" : "لا"));
			}
			catch { }
			add(string.Empty);

			// أنواع العمليات
			List<OpType> ops;
			// Without the type list nothing else can be checked, so the partial report is returned
			// here.
			try { ops = OpType.All(); }
			catch (Exception ex) { add("أنواع العمليات: " + ex.Message); return sb.ToString(); }
			var ready = ops.Count(o => o.Ready);
			add("أنواع العمليات: " + ops.Count + " · المفعّل الجاهز: " + ready + (ready == 0 ? " ✗ (لا شيء يُراقب)" : string.Empty));

			foreach (var op in ops)
			{
				add(string.Empty);
				add("■ " + op.Name + " [" + op.Code + "] · " + (op.Enabled ? "مفعّل" : "غير مفعّل")
					+ (string.IsNullOrWhiteSpace(op.ListSql) ? " · بدون استعلام ✗" : string.Empty)
					+ " · أيام المراقبة " + op.WatchDays + " · "
					+ (op.BaselineAt == null ? "لم تُحفظ الصورة الأولى بعد (أول فحص يحفظ الموجود بدون رسائل)" : "الصورة الأولى " + op.BaselineAt.Value.ToString("yyyy/MM/dd HH:mm")));
				// Disabled types and types without a list query get only their header line.
				if (!op.Enabled || string.IsNullOrWhiteSpace(op.ListSql)) continue;

				try
				{
					// Same window as Watcher.Poll: WatchDays 3 gives midnight two days ago, so
					// today and the two days before; 0 or 1 gives today only.
					var since = DateTime.Today.AddDays(-Math.Max(0, op.WatchDays - 1));
					// Runs the full list query as a subquery with any trailing semicolon removed;
					// it needs a `date` column for MAX.
					var all = Db.Crystal.Query("SELECT COUNT(*) c, MAX(q.`date`) mx FROM (\n" + op.ListSql.Trim().TrimEnd(';') + "\n) q");
					var mx = all.Rows[0]["mx"];
					// When the newest date falls before the window start, the note explains why
					// the window count is zero.
					add("   كل عمليات الاستعلام: " + all.Rows[0]["c"] + " · آخر تاريخ: " + D(mx)
						+ (mx is DateTime && ((DateTime)mx).Date < since ? " (لا توجد عمليات من هذا النوع خلال فترة المراقبة)" : string.Empty));

					var win = Db.Crystal.Query(Watcher.WrapSince(op.ListSql), since);
					add("   ضمن فترة المراقبة (من " + since.ToString("yyyy/MM/dd") + "): " + win.Rows.Count);

					// This count covers all stored snapshots of the type, not only those inside
					// the window.
					var seenRow = Db.App.Query("SELECT COUNT(*) c, MAX(seen_at) s FROM snapshots WHERE op_code = ?", op.Code).Rows[0];
					add("   ما رأته الخدمة: " + seenRow["c"] + " عملية · آخرها " + D(seenRow["s"]));

					// Takes the three newest rows; same-date ties sort by id length and then by id
					// text, so "10" ranks above "9".
					var latest = win.Rows.Cast<DataRow>()
						.OrderByDescending(x => x["date"] is DateTime ? (DateTime)x["date"] : DateTime.MinValue)
						.ThenByDescending(x => Convert.ToString(x["id"], CultureInfo.InvariantCulture).Length)
						.ThenByDescending(x => Convert.ToString(x["id"], CultureInfo.InvariantCulture))
						.Take(3);
					foreach (DataRow r in latest)
					{
						var id = Convert.ToString(r["id"], CultureInfo.InvariantCulture);
						var snap = Db.App.Query("SELECT seen_at FROM snapshots WHERE op_code = ? AND ref_id = ?", op.Code, id);
						// Counts op messages of the last 7 days whose ref_no matches the row's
						// "no" value, or "-" when that column is missing or null.
						var sent = Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE kind='op' AND op_code = ? AND ref_no = ? AND created_at >= CURDATE() - INTERVAL 7 DAY", op.Code, Col(r, "no")));
						add("   - رقم " + Col(r, "no") + " · " + D(r["date"]) + " · " + Col(r, "customer") + " · " + Col(r, "total")
							+ (r.Table.Columns.Contains("origin") ? " · فرع " + Col(r, "origin") : string.Empty)
							+ " → " + (snap.Rows.Count == 0 ? "لم تره الخدمة ✗" : "رأته الخدمة " + D(snap.Rows[0]["seen_at"]))
							+ " · رسائل: " + sent);
					}
				}
				catch (Exception ex) { add("   ✗ خطأ في الاستعلام: " + ex.Message); }
			}

			add(string.Empty);
			add("آخر الأخطاء والتحذيرات:");
			try
			{
				// Shows the 12 most recent error and warning entries, newest id first.
				var log = Db.App.Query("SELECT at, level, text FROM service_log WHERE level IN ('error','warn') ORDER BY id DESC LIMIT 12");
				if (log.Rows.Count == 0) add("   لا يوجد");
				foreach (DataRow r in log.Rows) add("   " + D(r["at"]) + " [" + r["level"] + "] " + r["text"]);
			}
			catch (Exception ex) { add("   " + ex.Message); }
			return sb.ToString();
		}

		private static string Or(string a, string b) { return string.IsNullOrWhiteSpace(a) ? b : a; }
		/// <summary>
		/// Gives "-" when the column is absent or null, so list queries with fewer columns still
		/// print.
		/// </summary>
		private static string Col(DataRow r, string c) { return r.Table.Columns.Contains(c) && !(r[c] is DBNull) ? Convert.ToString(r[c], CultureInfo.InvariantCulture) : "-"; }
		/// <summary>
		/// Formats dates with seconds and other values invariantly, with "-" for null.
		/// </summary>
		private static string D(object v) { return v == null || v is DBNull ? "-" : (v is DateTime ? ((DateTime)v).ToString("yyyy/MM/dd HH:mm:ss") : Convert.ToString(v, CultureInfo.InvariantCulture)); }
	}
}
