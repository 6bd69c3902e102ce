/*
 * Holds a built report as plain data: a result with title, period and schedule text and a list of
 * titled table sections.
 */
using System.Collections.Generic;
using System.Data;

namespace BrineLix.Messaging
{
    public class ReportSection
    {
        public string Title;
        public DataTable Table;
    }

    public class ReportResult
    {
        public string Title;
        public string Period;
        public string Schedule;
        public List<ReportSection> Sections = new List<ReportSection>();
    }
}
