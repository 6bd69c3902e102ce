using System;

namespace BrineLix.Messaging {
    public static partial class Reports {
        // فترة التقرير حسب التكرار، من بداية يوم العمل: اليومي يوم الإرسال، والأسبوعي آخر 7 أيام،
        // والشهري في النصف الأول من الشهر الشهر السابق كاملاً وبعده الشهر الحالي حتى الآن.
        // النهاية غير مشمولة (الاستعلامات تستعمل date < to).
        public static void Period(string freq, string dayStart, DateTime now, out DateTime from, out DateTime to, out string label) {
            DateTime start = BusinessDayStart(now, dayStart), month = start.AddDays(1 - start.Day);
            bool lastMonth = freq == "monthly" && start.Day <= 15;                // النصف الأول: الشهر السابق كاملاً
            from = freq == "weekly" ? start.AddDays(-6) : lastMonth ? month.AddMonths(-1) : freq == "monthly" ? month : start;
            to = lastMonth ? month : now;
            DateTime last = to.AddTicks(-1) - start.TimeOfDay;      // يوم العمل الأخير المشمول
            label = from.Date == last.Date ? "يوم " + from.ToString("yyyy/MM/dd")
                : "من " + from.ToString("yyyy/MM/dd") + " إلى " + last.ToString("yyyy/MM/dd");
        }
    }
}
