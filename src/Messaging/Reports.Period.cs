using System;

namespace BrineLix.Messaging {
    public static partial class Reports {
        // فترة التقرير حسب التكرار: اليومي من بداية يوم العمل حتى الآن، والأسبوعي 7 أيام عمل
        // والشهري شهر ينتهيان الآن. النهاية غير مشمولة (الاستعلامات تستعمل date < to).
        public static void Period(string freq, string dayStart, DateTime now, out DateTime from, out DateTime to, out string label) {
            DateTime start = BusinessDayStart(now, dayStart);
            from = freq == "weekly" ? start.AddDays(-6) : freq == "monthly" ? start.AddMonths(-1).AddDays(1) : start;
            to = now;
            label = from.Date == to.Date ? "يوم " + from.ToString("yyyy/MM/dd")
                : "من " + from.ToString("yyyy/MM/dd") + " إلى " + to.ToString("yyyy/MM/dd");
        }
    }
}
