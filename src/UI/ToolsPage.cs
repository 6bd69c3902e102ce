/*
 * Builds the PIN-protected tools page: a set of eight settings pages shown as tabs, with a footer
 * to log out and to set the idle timeout. The arrays TabKeys, names, icons and CrystalOnly are
 * indexed in step with the pages array, so their order must match. Reload reads the timeout,
 * updates which restricted tabs are visible, makes sure one tab is showing and reloads only that
 * tab.
 */
using System;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    // Everything that changes what the program does lives here, behind the tools PIN.
    public class ToolsPage : Page
    {
        /// <summary>
        /// Index i here names pages[i]; ShowTab and each page's HelpKey rely on this order.
        /// </summary>
        public static readonly string[] TabKeys = new[] { "security", "admins", "alerts", "templates", "whatsapp", "sending", "design", "reset" };

        // Tabs marked true are shown only when MainForm.Allowed permits their key.
        private static readonly bool[] CrystalOnly = new[] { false, true, true, true, false, false, false, false };
        private readonly Tabs tabs;
        private readonly System.Windows.Forms.Label autoNote;
        private readonly Field idle;
        /// <summary>
        /// True while Reload sets the spinner, so that assignment is not saved back as a user
        /// change.
        /// </summary>
        private bool loading;

        public ToolsPage() : base("الأدوات")
        {
            Header.Visible = false; // the tab page title already says what this is
            tabs = new Tabs().Small();
            Page[] pages = { new SecurityPage(), new AdminsPage(), new AlertsPage(), new TemplatesPage(), new WhatsAppPage(), new SendingPage(), new DesignPage(), new ResetPage() };
            string[] names = { "الحماية والاشتراك", "أرقام الإدارة", "تنبيهات الإدارة", "القوالب", "ربط الواتساب", "الإرسال", "تصميم الصور", "تصفير البرنامج" };
            string[] icons = { "shield", "users", "bell", "layout", "qr", "send", "image", "trash" };
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i].HelpKey = TabKeys[i];
                pages[i].Compact();
                tabs.Add(names[i], icons[i], pages[i]);
            }

            // Footer: leave the tools & when the tools close by themselves (persisted in Setting).
            var foot = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = Ui.Px(38) + Ui.Px(22), BackColor = Ui.Bg, Padding = Ui.Pad(0, 10, 0, 0) };
            var bar = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                WrapContents = false, BackColor = System.Drawing.Color.Transparent, Margin = Ui.Pad(0),
            };
            var logout = Ui.Button("تسجيل خروج من الأدوات", BtnKind.Danger, (s, e) =>
            {
                // No confirmation: leaving the tools is instant, and the PIN gates them again.
                if (MainForm.Instance != null) MainForm.Instance.LogoutTools(false);
            }, icon: "logout");
            idle = Ui.Number(90, 1);
            // The spinner limits the timeout to 1 through 120 minutes.
            idle.Num.Minimum = 1; idle.Num.Maximum = 120; idle.Num.ThousandsSeparator = false; idle.Margin = Ui.Pad(16, 0, 0, 0);
            // Each user change is saved, settings are reloaded so IdleMinutes sees the new value,
            // and the note is updated.
            idle.Num.ValueChanged += (s, e) => { if (!loading) { Db.SaveSetting("ToolsIdleMinutes", idle.Value.ToString()); Db.ReloadSettings(); Note(); } };
            autoNote = new System.Windows.Forms.Label { AutoSize = true, Font = Ui.FSm, ForeColor = Ui.Muted, Margin = Ui.Pad(12, Ui.Px(10), 0, 0) };
            bar.Controls.Add(logout);
            bar.Controls.Add(new System.Windows.Forms.Label { Text = "خروج تلقائي بعد (دقيقة)", AutoSize = true, Font = Ui.FSmB, ForeColor = Ui.Ink2, Margin = Ui.Pad(16, Ui.Px(10), 6, 0) });
            bar.Controls.Add(idle.Num);
            bar.Controls.Add(autoNote);
            foot.Controls.Add(bar);
            foot.Controls.Add(new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 1, BackColor = Ui.Border });
            Body.Controls.Add(tabs);
            Body.Controls.Add(foot);
        }

        // Shows the tab with the given key.
        public void ShowTab(string key)
        {
            // An unknown key is ignored and the current tab stays.
            int i = Array.IndexOf(TabKeys, key);
            if (i >= 0) tabs.Show(i);
        }

        // Read from the "ToolsIdleMinutes" setting: at least 1, 5 when it cannot be read.
        public static int IdleMinutes
        {
            get { try { return Math.Max(1, Db.SettingInt("ToolsIdleMinutes", 5)); } catch { return 5; } }
        }
        private void Note() { autoNote.Text = "بعد " + IdleMinutes + " دقيقة بدون استخدام تُغلق الأدوات وتحتاج الرمز من جديد"; }

        public override void Reload()
        {
            loading = true;
            // The finally block clears loading even if reading the setting fails, so later edits
            // still save.
            try { idle.Value = IdleMinutes; } finally { loading = false; }
            Note();
            // Only flagged tabs are toggled; the others always stay visible.
            for (int i = 0; i < TabKeys.Length; i++)
                if (CrystalOnly[i]) tabs.SetVisible(i, MainForm.Allowed(TabKeys[i]));
            // If no tab is in view, fall back to the first.
            if (tabs.CurrentIndex < 0) tabs.Show(0);
            // Only the visible tab reloads; the others reload when they are shown.
            var p = tabs.Current; if (p != null) p.Reload();
        }
    }
}
