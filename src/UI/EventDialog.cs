using System;
using System.Drawing;
using System.Windows.Forms;
namespace BrineLix.UI {
    // Modal dialog showing the full text of one service event or error entry.
    public class EventDialog : DialogBase {
        private readonly TextBox box;
        public EventDialog(string at, bool error, string text)
            : base(error ? "خطأ في الخدمة" : "حدث من الخدمة", at, 640, 420,
                  "نسخ", BtnKind.Primary, error ? "alert-circle" : "info") {
            OkButton.Icon = "copy";
            box = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                WordWrap = true, Dock = DockStyle.Fill,
                Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Font = Ui.F, BackColor = Ui.SurfaceAlt,
                ForeColor = error ? Ui.Danger : Ui.Ink, RightToLeft = RightToLeft.Yes
            };
            Content.Controls.Add(box);
            // Select all on open so the text is ready to copy.
            Shown += (s, e) => { box.SelectAll(); box.Focus(); };
        }

        // The confirm button copies the selection (or all) to the clipboard;
        // the dialog stays open.
        protected override bool Validate2() {
            try { Clipboard.SetText(box.SelectionLength > 0 ? box.SelectedText : box.Text);
                  Ui.Toast("نُسخ إلى الحافظة", true); } catch { }
            return true;
        }
    }
}
