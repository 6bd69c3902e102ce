/*
 * Builds a page with two side-by-side cards: one sets, changes or removes the startup lock code,
 * and one shows this device's subscription state. Reload clears the three code fields and enables
 * the current-code field only while a lock exists. It also refreshes the lock badge and icon, and
 * calls ShowLicense for the license card. Save and Remove verify the current code with Lock.Check
 * before calling Lock.Set, then call Reload so the badge and fields match the new state.
 * CheckLicense runs License.Check and redraws the license card. It then asks the main form, if one
 * exists, to reapply features and status.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrineLix.Licensing;

namespace BrineLix.UI {
  public class SecurityPage : Page {
    private readonly Field curCode, newCode, newCode2;
    private readonly Badge lockBadge, licBadge;
    private readonly KeyValueList lic;
    private readonly IconTile lockIcon;

    public SecurityPage() : base("الحماية والاشتراك") {
      Subtitle = "قفل برنامج الإدارة برمز، وحالة اشتراك هذا الجهاز";
      Actions.Controls.Add(Ui.Button("قفل الآن", BtnKind.Secondary, (s, e) => LockNow(), icon: "lock"));

      curCode = Ui.Text(280, "الرمز الحالي");
      newCode = Ui.Text(280, "4 خانات على الأقل");
      newCode2 = Ui.Text(280, "اكتبه مرة ثانية");
      // All three code fields are masked, including the current-code field.
      foreach (var f in new[] { curCode, newCode, newCode2 }) f.Box.UseSystemPasswordChar = true;

      // Docked children are laid out from the last added inward, so the icon and spacer added last
      // take the right edge and the text column fills the rest.
      var lockHead = new Panel { Dock = DockStyle.Top, Height = Ui.Px(64), BackColor = Color.Transparent };
      lockIcon = new IconTile("lock", Ui.Muted, 48) { Dock = DockStyle.Right };
      var lockSpc = new Panel { Dock = DockStyle.Right, Width = Ui.Px(14), BackColor = Color.Transparent };
      var lockCol = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
      var lockTitle = new Label { Text = "رمز البرنامج", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FH), Font = Ui.FH, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight };
      var lockRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Ui.Px(28), BackColor = Color.Transparent, WrapContents = false };
      lockBadge = new Badge(string.Empty, Ui.Muted); lockRow.Controls.Add(lockBadge);
      lockCol.Controls.Add(lockRow); lockCol.Controls.Add(lockTitle);
      lockHead.Controls.Add(lockCol); lockHead.Controls.Add(lockSpc); lockHead.Controls.Add(lockIcon);

      var f1 = new FormGrid(1);
      f1.Raw(Ui.Note("عند تفعيل القفل يُطلب الرمز كلما فُتح البرنامج، والخدمة تبقى ترسل بالخلفية. إذا نُسي الرمز: زر «نسيت الرمز» في شاشة القفل يرسله بالواتساب إلى الدعم الفني 07000000123.", 2), 1);
      f1.Add("الرمز الحالي", curCode).Add("الرمز الجديد", newCode).Add("إعادة الرمز الجديد", newCode2);
      f1.Raw(new WrapRow(
        Ui.Button("حفظ الرمز", BtnKind.Primary, (s, e) => Save(), icon: "save"),
        Ui.Button("إلغاء القفل", BtnKind.Secondary, (s, e) => Remove(), icon: "x-circle")
      ) { Margin = Ui.Pad(0, 6, 0, 0) }, 1);
      // The card's children are added in reverse of their visual order, so the header added last
      // docks first at the top.
      var lockCard = new Card { Padding = Ui.Pad(24, 20, 24, 16) };
      lockCard.Controls.Add(Ui.Scroller(f1));
      lockCard.Controls.Add(new Divider { Margin = Ui.Pad(0) });
      lockCard.Controls.Add(Page.Gap(DockStyle.Top, 12));
      lockCard.Controls.Add(lockHead);

      // الاشتراك
      lic = new KeyValueList();
      var licHead = new Panel { Dock = DockStyle.Top, Height = Ui.Px(64), BackColor = Color.Transparent };
      var licIcon = new IconTile("shield", Ui.Accent, 48) { Dock = DockStyle.Right };
      var licSpc = new Panel { Dock = DockStyle.Right, Width = Ui.Px(14), BackColor = Color.Transparent };
      var licCol = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
      var licTitle = new Label { Text = "الاشتراك", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FH), Font = Ui.FH, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight };
      var licRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Ui.Px(28), BackColor = Color.Transparent, WrapContents = false };
      licBadge = new Badge(string.Empty, Ui.Muted); licRow.Controls.Add(licBadge);
      licCol.Controls.Add(licRow); licCol.Controls.Add(licTitle);
      licHead.Controls.Add(licCol); licHead.Controls.Add(licSpc); licHead.Controls.Add(licIcon);

      var lf = new FormGrid(1);
      lf.Raw(lic, 1);
      lf.Raw(new WrapRow(
        Ui.Button("فحص الاشتراك الآن", BtnKind.Secondary, (s, e) => CheckLicense(), icon: "refresh"),
        Ui.Button("نسخ رمز الجهاز", BtnKind.Ghost, (s, e) => { try { Clipboard.SetText(License.Token); Ui.Toast("نُسخ رمز الجهاز"); } catch { } }, icon: "copy")
      ) { Margin = Ui.Pad(0, 10, 0, 0) }, 1);
      var licCard = new Card { Padding = Ui.Pad(24, 20, 24, 16) };
      licCard.Controls.Add(Ui.Scroller(lf));
      licCard.Controls.Add(new Divider { Margin = Ui.Pad(0) });
      licCard.Controls.Add(Page.Gap(DockStyle.Top, 12));
      licCard.Controls.Add(licHead);

      Body.Controls.Add(Ui.Split(lockCard, licCard, 50, 20));
    }

    private void CheckLicense() {
      // License.Check blocks the UI thread, so the wait cursor is set before it and restored after
      // it. A null result is treated as a failed contact with the activation site.
      Cursor = Cursors.WaitCursor;
      var r = License.Check(15000);
      Cursor = Cursors.Default;
      if (r == null) Ui.Info("تعذّر الاتصال بموقع التفعيل\nيعمل البرنامج بآخر فحص ناجح حتى " + 3 + " أيام.");
      else Ui.Toast("تم فحص الاشتراك");
      ShowLicense();
      // This step is skipped when no main form instance exists.
      if (MainForm.Instance != null) { MainForm.Instance.ApplyFeatures(); MainForm.Instance.UpdateStatus(); }
    }

    private void ShowLicense() {
      var s = License.Current;
      bool ok = License.Usable(s);
      // License.Usable alone decides both the badge text and the status colour.
      licBadge.Set(ok ? "مفعّل" : "غير مفعّل", ok ? Ui.Success : Ui.Danger);
      lic.Clear()
        .Add("الحالة", License.Summary(s), ok ? Ui.Success : Ui.Danger)
        .Add("الأقسام", string.Join("، ", System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(License.AllFeatures, License.Has), License.FeatureName), "—")))
        .Add("رمز الجهاز", License.Token, Ui.AccentDark, true)
        .Add("آخر تحقق", s != null && s.CheckedAt > DateTime.MinValue ? s.CheckedAt.ToString("yyyy/MM/dd hh:mm tt") : "—")
        .Add("الدعم الفني", "07000000123", null, true);
    }

    public override void Reload() {
      ShowLicense();
      newCode2.Text = newCode.Text = curCode.Text = string.Empty;
      // The current-code field is disabled when no lock is set, because Save only checks it when
      // Lock.Enabled is true.
      bool on = Lock.Enabled; curCode.Enabled = curCode.Inner.Enabled = on;
      lockBadge.Set(Lock.Enabled ? "القفل مفعّل" : "القفل غير مفعّل", Lock.Enabled ? Ui.Success : Ui.Muted);
      lockIcon.Tone = Lock.Enabled ? Ui.Success : Ui.Muted; lockIcon.Invalidate();
    }

    private void Save() {
      // The old code is required only when a lock already exists, so the first code can be set
      // without one.
      if (Lock.Enabled && !Lock.Check(curCode.Text)) { Ui.Info("الرمز الحالي غير صحيح"); return; }
      string code = newCode.Text.Trim();
      // The length is measured after trimming, so " 12 " becomes "12" with length 2 and is
      // rejected.
      if (code.Length < 4) { Ui.Info("الرمز الجديد 4 خانات على الأقل"); return; }
      // The confirmation is trimmed too, so a trailing space in either field does not cause a
      // mismatch.
      if (code != newCode2.Text.Trim()) { Ui.Info("الرمز الجديد وإعادته غير متطابقين"); return; }
      Lock.Set(code); Reload(); Ui.Info("✓ حُفظ الرمز. سيُطلب عند فتح البرنامج.");
    }

    private void Remove() {
      // This silently does nothing when there is no lock to remove.
      if (!Lock.Enabled) return;
      if (!Lock.Check(curCode.Text)) { Ui.Info("اكتب الرمز الحالي لإلغاء القفل"); return; }
      // The lock is cleared by passing an empty code to Lock.Set.
      Lock.Set(string.Empty); Reload(); Ui.Toast("أُلغي قفل البرنامج");
    }

    /// القفل الآن (للتجربة أو عند الابتعاد): يخفي البرنامج ويعرض شاشة القفل
    private void LockNow() {
      if (!Lock.Enabled) { Ui.Info("اضبط رمزاً أولاً"); return; }
      // The hosting form is hidden while the lock screen shows. If LockForm.Ask returns false, the
      // whole application exits instead of reshowing it.
      var main = FindForm();
      main.Hide();
      if (LockForm.Ask(null)) main.Show(); else Application.Exit();
    }
  }
}
