/*
 * Shows a fixed, centred, right-to-left modal dialog that asks for a code before the program or
 * its tools open. The constructor stacks its controls from top to bottom, each one placed below
 * the one before, and then fits the window height to the last button. Pressing the button or
 * Return runs Try, which asks Lock.Check and closes the dialog with OK on success. Escape closes
 * it with Cancel.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    public class LockForm : Form
    {
        /// <summary>
        /// fails counts wrong codes for the life of this dialog only; from the third miss on, the
        /// error line also points to the forgot button.
        /// </summary>
        readonly Field code; readonly Label msg; int fails;
        /// <summary>
        /// tools changes only the subtitle and the button caption; the code is checked the same way
        /// in both cases.
        /// </summary>
        public LockForm(bool tools = false)
        {
            Text = "رسائل الواتساب"; RightToLeft = RightToLeft.Yes; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; ShowIcon = false;
            ClientSize = new Size(Ui.Px(440), Ui.Px(420)); BackColor = Ui.Surface; Font = Ui.F; KeyPreview = true;
            // x is the side margin, and every full-width control spans w - 2x: for example, if
            // Ui.Px returns its argument, 440 - 80 = 360.
            int w = ClientSize.Width, x = Ui.Px(40);
            IconTile logo = new IconTile("lock", Ui.Accent, 64) { Round = true };
            logo.Location = new Point((w - logo.Width) / 2, Ui.Px(36));
            Label title = new Label { Text = "رسائل الواتساب", Font = Ui.FTitle, ForeColor = Ui.Ink, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(x, logo.Bottom + Ui.Px(14), w - x * 2, Ui.LineH(Ui.FTitle)) };
            Label sub = new Label { Text = tools ? "الأدوات محمية. اكتب الرمز لفتحها" : "البرنامج مقفل. اكتب الرمز للدخول", Font = Ui.F, ForeColor = Ui.Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(x, title.Bottom, w - x * 2, Ui.LineH(Ui.F)) };
            code = Ui.Text(360, "الرمز"); code.Box.UseSystemPasswordChar = true; code.Box.TextAlign = HorizontalAlignment.Center;
            code.Bounds = new Rectangle(x, sub.Bottom + Ui.Px(22), w - x * 2, Ui.Px(44));
            msg = new Label { Font = Ui.FSmB, ForeColor = Ui.Danger, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Text = string.Empty, Bounds = new Rectangle(x, code.Bottom + Ui.Px(4), w - x * 2, Ui.LineH(Ui.FSmB) + Ui.Px(4)) };
            Btn go = Ui.Button(tools ? "فتح الأدوات" : "دخول", BtnKind.Primary, delegate { Try(); }, 0, "lock");
            go.AutoSize = false;
            go.Bounds = new Rectangle(x, msg.Bottom + Ui.Px(6), w - x * 2, Ui.Px(42));
            Btn forgot = Ui.Button("نسيت الرمز", BtnKind.Ghost, delegate { Forgot(); });
            forgot.Location = new Point((w - forgot.Width) / 2, go.Bottom + Ui.Px(8));
            Controls.AddRange(new Control[] { logo, title, sub, code, msg, go, forgot });
            // The height of 420 set above is only a starting value; the final height is the forgot
            // button's bottom plus a margin.
            ClientSize = new Size(w, forgot.Bottom + Ui.Px(24));
            // Focus is set on Shown, after the form is visible, so the code box can take it.
            Shown += delegate { code.Box.Focus(); };
        }

        void Forgot()
        {
            // Nothing is sent unless the user confirms.
            if (!Ui.Confirm("إرسال الرمز للدعم الفني\nيُرسل الرمز برسالة واتساب إلى الدعم الفني (07000000000)، وتتواصل معهم بعدها لاستلامه.")) return;
            // SendToSupport runs on the UI thread, so the wait cursor covers the call; on failure,
            // the reason returned in how is shown.
            Cursor = Cursors.WaitCursor;
            string how;
            bool ok = Lock.SendToSupport(out how);
            Cursor = Cursors.Default;
            if (ok) Ui.Info("✓ أُرسل الرمز إلى الدعم الفني 07000000000.\nاتصل بهم لاستلامه.");
            else Ui.Info("تعذّر الإرسال\n" + how + "\n\nتأكد أن الواتساب مربوط، أو اتصل بالدعم الفني 07000000000 لفتح البرنامج برمز الاسترجاع.");
        }

        void Try()
        {
            if (Lock.Check(code.Text))
            {
                // After Lock.IsMaster accepts the entered text, a notice is shown before the
                // dialog closes.
                if (Lock.IsMaster(code.Text)) Ui.Info("دخلت بالرمز العام\nغيّر رمز البرنامج من: النظام ← الحماية والاشتراك.");
                DialogResult = DialogResult.OK;
            }
            else
            {
                // A wrong code clears the box and puts the focus back on it so the user can type
                // again.
                fails++;
                msg.Text = "الرمز غير صحيح" + (fails > 2 ? " — إذا نسيته اضغط «نسيت الرمز»" : string.Empty);
                code.Text = string.Empty;
                code.Box.Focus();
            }
        }

        /// <summary>
        /// Return and Escape are caught here, before the text box handles them; returning true
        /// marks them as handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message m, Keys k)
        {
            if (k == Keys.Return) { Try(); return true; }
            if (k == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            return base.ProcessCmdKey(ref m, k);
        }

        public static bool Ask(IWin32Window owner = null)
        {
            // When the lock is off, no dialog is shown and access is granted.
            if (!Licensing.Lock.Enabled) return true;
            using (LockForm f = new LockForm())
                return (owner == null ? f.ShowDialog() : f.ShowDialog(owner)) == DialogResult.OK;
        }

        public static bool AskTools(IWin32Window owner)
        {
            // Unlike Ask, this ignores Lock.Enabled and always shows the dialog.
            using (LockForm f = new LockForm(true))
                return f.ShowDialog(owner) == DialogResult.OK;
        }
    }
}
