/*
 * Page with two destructive actions, each behind confirmation. Starting over calls ResetData on
 * the integration binding, and a full reset calls FactoryReset after two confirmations. A wait
 * cursor shows during the call and is restored in finally; an exception skips the success message
 * and Reload. With Ui.Silent set, Confirm answers false, so neither reset runs.
 */
using System.Windows.Forms;

namespace BrineLix.UI
{
    /// <summary>تصفير البرنامج: البدء من جديد (السجل والعمليات) أو إعادة ضبط كامل.</summary>
    public class ResetPage : Page
    {
        public ResetPage() : base("تصفير البرنامج")
        {
            Subtitle = "حذف نهائي لا يمكن التراجع عنه: اقرأ ما يُحذف وما يبقى قبل المتابعة";
            var reset = new FormGrid(1);
            reset.Raw(new WrapRow(
                Ui.Button("البدء من جديد (السجل والعمليات)", BtnKind.Secondary, (s, e) => ResetData(), icon: "refresh"),
                Ui.Button("إعادة ضبط كامل", BtnKind.Danger, (s, e) => FactoryReset(), icon: "trash")) { Margin = Ui.Pad(0, 0, 0, 8) }, 1);
            reset.Raw(Ui.Note("البدء من جديد: يحذف سجل الرسائل والتنبيهات ويبني أنواع العمليات من كريستال بقوالبها الافتراضية، والإعدادات وأرقام الإدارة تبقى."), 1);
            reset.Raw(Ui.Note("إعادة ضبط كامل: كأن البرنامج منصّب الآن. يبقى فقط الاتصال بالقواعد والاشتراك وربط رقم الواتساب."), 1);
            Body.Controls.Add(Ui.Scroller(reset));
        }

        /// <summary>تحذير وتأكيد قبل حذف السجل والعمليات.</summary>
        private void ResetData()
        {
            // Confirm takes the first line as the title. This title contains none of Confirm's
            // warning keywords, so the prompt shows in the question tone.
            if (!Ui.Confirm("البدء من جديد؟\n\nيُحذف نهائياً: سجل الرسائل، التنبيهات، أنواع العمليات وقوالبها (تُبنى من كريستال بالقوالب الافتراضية).\nيبقى: الاتصال، الواتساب، التصميم، أرقام الإدارة، التقارير المجدولة، وكل الإعدادات.\n\nالعمليات الموجودة الآن في كريستال لا تُرسل لها رسائل."))
                return;
            Cursor = Cursors.WaitCursor;
            try
            {
                Integration.CrystalBinding.ResetData();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            Ui.Info("تم. البرنامج بدأ من جديد.\nفعّل العمليات المطلوبة من الإعداد ← القوالب، والرسائل تُرسل للعمليات الجديدة فقط.");
            Reload();
        }

        private void FactoryReset()
        {
            // This title contains the reset keyword, so the first prompt already uses the warning
            // tone.
            if (!Ui.Confirm("إعادة ضبط كامل؟\n\nيُحذف كل شيء: أرقام الإدارة، التقارير المجدولة، القوالب، الإعدادات، التصميم، المناسبات، قوائم Excel، والسجل.\nيبقى فقط: الاتصال بالقواعد، والاشتراك، وربط رقم الواتساب."))
                return;
            // With no line break the title stays the default, but the text says the action cannot
            // be undone, which makes Confirm use the warning tone.
            if (!Ui.Confirm("تأكيد أخير: لا يمكن التراجع عن إعادة الضبط. متابعة؟"))
                return;
            Cursor = Cursors.WaitCursor;
            try
            {
                Integration.CrystalBinding.FactoryReset();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            Ui.Info("تمت إعادة الضبط. البرنامج كأنه منصّب الآن.\nابدأ من «خطوات البدء» (النظام).");
            Reload();
        }
    }
}
