/*
 * Shows a checklist of setup steps, one card per entry in the Keys, Titles, Hints and StepIcons
 * arrays, with each card reporting whether its step is complete. Applies decides which steps the
 * current subscription shows, and Done derives each step's completion and status text from stored
 * settings and row counts. Reload uses both to restyle the cards and sum up progress in the
 * subtitle. ShouldShowOnStart runs the same checks to decide whether the page opens at startup.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Licensing;

namespace BrineLix.UI
{
    /// <summary>خطوات البدء: قائمة إعداد البرنامج. كل خطوة تعرض حالتها من الإعدادات والجداول الفعلية،
    /// وزرها يفتح الصفحة التي تكمّلها. تُفتح عند التشغيل ما دامت خطوة ناقصة.</summary>
    public class GuidePage : Page
    {
        /// <summary>
        /// The four step arrays are matched by index, so a new step needs an entry at the same
        /// position in each. The key is also what Applies, Done and MainForm.Instance.Open receive.
        /// </summary>
        private static readonly string[] Keys = { "whatsapp", "ops", "templates", "admins", "design" };
        private static readonly string[] Titles = { "ربط رقم الواتساب", "تفعيل العمليات", "مراجعة القوالب", "أرقام الإدارة", "تصميم الصور" };
        private static readonly string[] Hints =
        {
            "امسح رمز الربط من هاتف المحل، فتُرسل الرسائل من رقمه",
            "اختر الفواتير والسندات التي تُرسل عنها رسائل (الإعدادات ← العمليات وربط كريستال)",
            "راجع نص رسالة كل عملية وشكلها: نص أو صورة أو الاثنان",
            "أضف رقم المدير أو المحاسب لتصله التنبيهات والتقارير",
            "اكتب اسم المحل واختر لون الصور والشعار"
        };
        private static readonly string[] StepIcons = { "qr", "database", "layout", "users", "image" };

        /// <summary>
        /// Per-step controls kept for Reload to restyle; index i matches Keys[i].
        /// </summary>
        private readonly Card[] cards = new Card[Keys.Length];
        private readonly IconTile[] tiles = new IconTile[Keys.Length];
        private readonly Label[] states = new Label[Keys.Length];
        private readonly Badge[] badges = new Badge[Keys.Length];

        public GuidePage() : base("خطوات البدء")
        {
            Subtitle = "أكمل هذه الخطوات ليبدأ البرنامج بإرسال الرسائل";
            Actions.Controls.Add(Ui.Button("تحديث", BtnKind.Secondary, (s, e) => Reload(), icon: "refresh"));

            var list = new FormGrid(1);
            for (int i = 0; i < Keys.Length; i++)
            {
                // Copied into a local so each button's lambda opens its own step rather than
                // reading the shared loop counter later.
                string key = Keys[i];
                var card = new Card { Height = Ui.LineH(Ui.FB) + Ui.LineH(Ui.FSm) * 2 + Ui.Px(40), Padding = Ui.Pad(18, 14, 18, 14), Margin = Ui.Pad(0, 0, 0, 12) };
                tiles[i] = new IconTile(StepIcons[i], Ui.Muted, 44) { Dock = DockStyle.Right, Round = true };
                var gap = new Panel { Dock = DockStyle.Right, Width = Ui.Px(14), BackColor = Color.Transparent };
                var texts = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
                var title = new Label
                {
                    Text = (i + 1) + ". " + Titles[i], Dock = DockStyle.Top, Height = Ui.LineH(Ui.FB),
                    Font = Ui.FB, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, BackColor = Color.Transparent
                };
                var hint = new Label
                {
                    Text = Hints[i], Dock = DockStyle.Top, Height = Ui.LineH(Ui.FSm),
                    Font = Ui.FSm, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, BackColor = Color.Transparent
                };
                states[i] = new Label
                {
                    Dock = DockStyle.Top, Height = Ui.LineH(Ui.FSm),
                    Font = Ui.FSmB, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, BackColor = Color.Transparent
                };
                // Top-docked controls added later dock first, so title, hint and state show top to
                // bottom.
                texts.Controls.Add(states[i]);
                texts.Controls.Add(hint);
                texts.Controls.Add(title);
                badges[i] = new Badge(string.Empty, Ui.Muted);
                var open = Ui.Button("فتح", BtnKind.Secondary, (s, e) => { if (MainForm.Instance != null) MainForm.Instance.Open(key); }, 0, "chevron-left");
                var side = new Row(open, badges[i]) { Dock = DockStyle.Left, AutoSize = true, BackColor = Color.Transparent };
                // The same order rule applies here: the tile docks at the far right, the gap sits
                // beside it, the button row goes to the left, and the texts fill the rest.
                card.Controls.Add(texts);
                card.Controls.Add(side);
                card.Controls.Add(gap);
                card.Controls.Add(tiles[i]);
                cards[i] = card;
                list.Raw(card, 1, true);
            }
            Body.Controls.Add(Ui.Scroller(list));
        }

        /// <summary>تُفتح الصفحة عند التشغيل ما دامت خطوة ظاهرة غير مكتملة. لا ترمي استثناءً أبداً.</summary>
        public static bool ShouldShowOnStart()
        {
            try
            {
                string state;
                foreach (string key in Keys)
                    if (Applies(key) && !Done(key, out state)) return true;
            }
            catch { }
            return false;
        }

        public override void Reload()
        {
            // Comes before every Db.Setting read made by Done below.
            Db.ReloadSettings();
            int shown = 0, done = 0;
            for (int i = 0; i < Keys.Length; i++)
            {
                bool on = Applies(Keys[i]);
                // Steps outside the subscription are hidden and left out of both counts.
                cards[i].Visible = on;
                if (!on) continue;
                shown++;
                bool ok;
                string state;
                try { ok = Done(Keys[i], out state); }
                catch (Exception ex) { ok = false; state = "تعذّرت قراءة الحالة: " + ex.Message; }
                if (ok) done++;
                tiles[i].Icon = ok ? "check" : StepIcons[i];
                tiles[i].Tone = ok ? Ui.Success : Ui.Muted;
                tiles[i].Invalidate();
                states[i].Text = state;
                states[i].ForeColor = ok ? Ui.Success : Ui.Warning;
                badges[i].Set(ok ? "مكتملة" : "غير مكتملة", ok ? Ui.Success : Ui.Warning);
            }
            // Equal counts give the ready message, including 0 of 0 when no step applies;
            // otherwise, for example, 3 done of 5 shown gives the remaining-steps message with
            // those numbers.
            Subtitle = done == shown
                ? "✓ اكتملت كل الخطوات (" + done + " من " + shown + ")، والبرنامج جاهز للإرسال"
                : "اكتملت " + done + " من " + shown + " خطوات. أكمل الباقي ليبدأ البرنامج بإرسال الرسائل";
        }

        // الخطوات التي يشملها الاشتراك الحالي
        private static bool Applies(string key)
        {
            // The ops step follows License.Crystal instead of MainForm.Allowed.
            if (key == "ops") return License.Crystal;
            return MainForm.Allowed(key);
        }

        // حالة الخطوة من الإعدادات والجداول
        private static bool Done(string key, out string state)
        {
            switch (key)
            {
                case "whatsapp":
                    // Needs a non-blank ApiKey and at least one message with status 'sent'. A key
                    // with nothing sent yet is still incomplete.
                    if (Db.Setting("ApiKey", string.Empty).Trim() == string.Empty)
                    {
                        state = "لم يُضبط مفتاح خدمة الواتساب بعد";
                        return false;
                    }
                    long sent = Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE status = 'sent'"));
                    state = sent > 0 ? "يعمل: أُرسلت " + sent + " رسالة" : "المفتاح مضبوط، ولم تُرسل أي رسالة بعد: امسح رمز الربط";
                    return sent > 0;
                case "ops":
                    // Counts only op types that are enabled and not hidden.
                    long ops = Db.L(Db.App.Scalar("SELECT COUNT(*) FROM op_types WHERE enabled = 1 AND hidden = 0"));
                    state = ops > 0 ? ops + " عملية مفعّلة" : "لا توجد عملية مفعّلة";
                    return ops > 0;
                case "templates":
                    // A template counts only if both it and its joined op type are enabled.
                    long tpl = Db.L(Db.App.Scalar("SELECT COUNT(*) FROM templates t JOIN op_types o ON o.code = t.op_code WHERE t.enabled = 1 AND o.enabled = 1"));
                    state = tpl > 0 ? tpl + " قالب مفعّل للعمليات المفعّلة" : "لا يوجد قالب مفعّل لعملية مفعّلة";
                    return tpl > 0;
                case "admins":
                    long adm = Db.L(Db.App.Scalar("SELECT COUNT(*) FROM admins WHERE active = 1"));
                    state = adm > 0 ? adm + " رقم إدارة فعّال" : "لم يُضف رقم إدارة بعد";
                    return adm > 0;
                case "design":
                    // Trimmed, so a name of only spaces counts as missing.
                    string shop = Db.Setting("ShopName", string.Empty).Trim();
                    state = shop != string.Empty ? "اسم المحل: " + shop : "لم يُكتب اسم المحل بعد (يظهر في الرسائل والصور)";
                    return shop != string.Empty;
            }
            // An unknown key has no check and is reported complete with an empty state.
            state = string.Empty;
            return true;
        }
    }
}
