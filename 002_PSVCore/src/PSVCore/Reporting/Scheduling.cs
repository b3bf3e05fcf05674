/*
 * Stores recurring report tasks in the Schedule2 table and runs the ones that are due, logging
 * each run in Schedule2Log. Each task's options are kept as attributes of a single XML element.
 * ProcessTasks loads active schedules whose start date has passed and works out each one's next
 * run time from its start date, last finish time and interval. It calls Process on every schedule
 * whose next run time has arrived. Process saves its start time, inserts a log row keyed by
 * schedule id and that start time, dispatches by task type, and then saves and logs the finish
 * time.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PSVCore.Reporting;

namespace PSVCore.Reporting
{
    public class Scheduling
    {
        /// <summary>
        /// Values are stored as their integer codes in the TaskType column. Process's switch has no
        /// case for TestTask, so running one only writes the start and finish times.
        /// </summary>
        public enum TaskType
        {
            SuppliesUsage = 100,
            FlatrateMonthly = 101,
            TestTask = 102
        }

        /// <summary>
        /// Stored as an integer in the State column. Delete sets Inactive instead of removing a
        /// schedule that already has log rows.
        /// </summary>
        public enum State
        {
            Active = 0,
            Inactive = 1
        }

        public enum Interval
        {
            Hourly = 1,
            Daily = 2,
            Weekly = 3,
            Monthly = 4
        }

        /// <summary>
        /// Holds one Schedule2 row in memory. Id 0 marks a schedule that has not been inserted yet,
        /// and Save relies on that.
        /// </summary>
        public class Schedule2
        {
            public Schedule2()
            {
                // New schedules start out active and with an empty option set, so the option
                // accessors can be used at once.
                State = State.Active;
                NewOptions();
            }

            public int Id { get; set; }
            public TaskType TaskType { get; set; }
            public Interval Interval { get; set; }
            public DateTime StartDate { get; set; }
            public Dictionary<string, string> Options { get; set; }
            public int? EmailTo { get; set; }
            public DateTime? LastProcessingStarted { get; set; }
            public DateTime? LastProcessingFinished { get; set; }
            public State State { get; set; }

            public void NewOptions()
            {
                // Option names created here match without regard to case, so "Foo" and "foo" are
                // the same key.
                Options = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            }

            public void Save()
            {
                using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
                {
                    // The first Save inserts the row with a newly allocated Id; later Saves update
                    // it. The insert does not write LastProcessingStarted.
                    if (Id == 0)
                    {
                        // One second before midnight today, which is 23:59:59 yesterday. This
                        // seeds the next-run calculation. For example, with a daily start at
                        // 08:00, the next run works out to 08:00 today.
                        LastProcessingFinished =DateTime.Now.Date.AddSeconds(-1);
                        Id = db.GetNextID("Schedule2", "ID");
                        db.Insert("Schedule2", "ID", Id,
                             "TaskType", (int)TaskType,
                             "StartDate", StartDate,
                             "Interval", (int)Interval,
                             "Options", Options2XmlString(Options),
                             "EmailTo", EmailTo,
                             "LastProcessingFinished", LastProcessingFinished,
                             "State", (int)State
                        ).Exec();
                    }
                    else
                    {
                        db.Update("Schedule2",
                             "TaskType", (int)TaskType,
                             "StartDate", StartDate,
                             "Interval", (int)Interval,
                             "Options", Options2XmlString(Options),
                             "EmailTo", EmailTo,
                             "LastProcessingStarted", LastProcessingStarted,
                             "LastProcessingFinished", LastProcessingFinished,
                             "State", (int)State
                        ).Where.Fld("ID").EQ.Val(Id).Exec();
                    }
                }
            }

            /// <summary>
            /// Each key becomes an attribute name on the root element &lt;o&gt;. A key that is not
            /// a valid XML name makes XmlDocument throw. XmlDocument escapes the values itself.
            /// </summary>
            public static string Options2XmlString(Dictionary<string, string> options)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<o/>");
                foreach (KeyValuePair<string, string> kvp in options)
                    doc.DocumentElement.SetAttribute(kvp.Key, kvp.Value);
                return doc.OuterXml;
            }

            public static Dictionary<string, string> XmlString2Options(string s)
            {
                XmlDocument doc = new XmlDocument();
                // The stored string must be well-formed XML with a root element. An empty or
                // malformed string throws XmlException.
                doc.LoadXml(s);
                // This dictionary uses the default comparer, so schedules loaded from the database
                // match option names case-sensitively, unlike those built by NewOptions.
                Dictionary<string, string> r = new Dictionary<string, string>();
                foreach (XmlAttribute attr in doc.DocumentElement.Attributes)
                    r[attr.Name] = attr.Value;
                return r;
            }

            public string GetOptionStr(string name)
            {
                // Returns null for a missing name. The typed getters below treat that the same as
                // a value that cannot be parsed.
                if (!Options.ContainsKey(name))
                    return null;
                else
                    return Options[name];
            }

            public void SetOption(string name, string value)
            {
                // Passing null removes the option, so that Options2XmlString writes no attribute
                // for it.
                if (value != null)
                    Options[name] = value;
                else
                {
                    if (Options.ContainsKey(name))
                        Options.Remove(name);
                }
            }

            public int? GetOptionInt(string name)
            {
                string s = GetOptionStr(name);
                int iTmp;
                // Returns null both when the option is missing and when its text is not an
                // integer.
                if ((s == null) || !int.TryParse(s, out iTmp))
                    return null;
                return iTmp;
            }

            public bool? GetOptionBool(string name)
            {
                string s = GetOptionStr(name);
                bool bTmp;
                // bool.TryParse accepts "True" or "False" in any case, which covers what the bool?
                // SetOption overload stores.
                if ((s == null) || !bool.TryParse(s, out bTmp))
                    return null;
                return bTmp;
            }
            public bool GetOptionBool(string name, bool bDefault)
            {
                string s = GetOptionStr(name);
                bool bTmp;
                // Same parsing as the bool? overload, but falls back to bDefault instead of null.
                if ((s == null) || !bool.TryParse(s, out bTmp))
                    return bDefault;
                return bTmp;
            }           

            public void SetOption(string name, int? value)
            {
                // A null value goes through the string overload and removes the option. Any other
                // value is stored as its ToString text.
                SetOption(name, value.HasValue ? value.ToString() : null);
            }
            public void SetOption(string name, bool? value)
            {
                SetOption(name, value.HasValue ? value.ToString() : null);
            }

            public void Process()
            {
                // The start time is saved first because it also becomes the key of this run's log
                // row. LogProcessingFinished and LogStatus find that row by this value, so it must
                // not change before they run.
                LastProcessingStarted = DateTime.Now;
                Save();

                LogProcessingStarted();
                try
                {
                    switch (TaskType)
                    {
                        case TaskType.FlatrateMonthly: EditionOption.Current.ProcessFlatrateReport(); break;
                        case TaskType.SuppliesUsage: SuppliesUsageReport.ProcessSchedule(this); break;
                    }
                }
                catch (Exception ex)
                {
                    // The status text is the exception type's name, followed by ": " and the
                    // message when there is one. Exceptions from Save or the log writes are not
                    // caught here.
                    LogStatus(ex.GetType() + (string.IsNullOrEmpty(ex.Message) ? "" : ": " + ex.Message));
                }
                // The finish time is set even when the task threw. The run therefore counts as
                // done, and the next run time is measured from this moment.
                LastProcessingFinished = DateTime.Now;
                Save();
                LogProcessingFinished();
            }

            protected void LogProcessingStarted()
            {
                // Inserts the run's log row with ProcessingFinished and Status left empty.
                // LogProcessingFinished and LogStatus fill them in later.
                using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
                    db.Insert("Schedule2Log",
                        "ScheduleID", Id,
                        "ProcessingStarted", LastProcessingStarted).Exec();
            }

            protected void LogProcessingFinished()
            {
                // Finds this run's row by the log table's composite key, ScheduleID plus
                // ProcessingStarted.
                using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
                    db.DotSql.Update.Tbl("Schedule2Log").Set.Fld("ProcessingFinished").EQ.Val(LastProcessingFinished).Where.
                        Fld("ScheduleID").EQ.Int(Id).And.Fld("ProcessingStarted").EQ.Val(LastProcessingStarted).Exec();
            }

            protected void LogStatus(string status)
            {
                // Finds the row by the same composite key as LogProcessingFinished, so it has to
                // run after LogProcessingStarted has inserted the row.
                using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
                    db.DotSql.Update.Tbl("Schedule2Log").Set.Fld("Status").EQ.Val(status).Where.
                        Fld("ScheduleID").EQ.Int(Id).And.Fld("ProcessingStarted").EQ.Val(LastProcessingStarted).Exec();
            }

            public static void Delete(int iScheduleID)
            {
                // Counts the schedule's log rows so that run history is never orphaned.
                int iDependencyCount = 0;
                using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
                {
                    DotSqlBuilder b = db.DotSql.Select.Count.LP.All.RP.As.Alias("DependencyCount").From.Tbl("Schedule2Log").Where.Fld("ScheduleID").EQ.Int(iScheduleID);
                    if (b.Read())
                        iDependencyCount = db.ReadInt0("DependencyCount");                  
                }

                // A schedule with no log rows is removed outright. One that has logs is only
                // marked Inactive, which keeps its history and drops it from ProcessTasks. Each
                // step opens its own connection.
                if (iDependencyCount == 0)
                {
                    using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
                        db.DotSql.Delete.Tbl("Schedule2").Where.Fld("ID").EQ.Int(iScheduleID).Exec(); 
                }
                else
                {
                    using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
                        db.DotSql.Update.Tbl("Schedule2").Set.Fld("State").EQ.Int((int)State.Inactive).Where.Fld("ID").EQ.Int(iScheduleID).Exec();
                }
            }
        }

        public static void Add2Schema(DbSchema dbs)
        {
            // Schedule2 has a single integer key. Apart from ID, every column accepts nulls.
            dbs.AddTable("Schedule2").
                       AddField("ID", DType.INT, 4, false).
                       AddField("TaskType", DType.INT, 4, true).
                       AddField("StartDate", DType.DATETIME, 8, true).
                       AddField("Interval", DType.INT, 4, true).
                       AddField("Options", DType.MEMO, 0x1FFFFFFE, true).
                       AddField("EmailTo", DType.INT, 4, true).
                       AddField("LastProcessingStarted", DType.DATETIME, 8, true).
                       AddField("LastProcessingFinished", DType.DATETIME, 8, true).
                       AddField("State", DType.INT, 4, true).
                       AddPK("ID");
            // Log rows are keyed by schedule id plus the start time. Two runs of one schedule with
            // the same start time would therefore collide.
            dbs.AddTable("Schedule2Log").
                AddField("ScheduleID", DType.INT, 4, false).
                AddField("ProcessingStarted", DType.DATETIME, 8, false).
                AddField("ProcessingFinished", DType.DATETIME, 8, true).
                AddField("Status", DType.MEMO, 0x1FFFFFFE, true).
                AddPK(new List<string>() { "ScheduleID", "ProcessingStarted" });
        }

        public static IEnumerable<Schedule2> GetSchedules(TaskType? taskTypeFilter, DateTime? startDateBefore, State? stateFilter)
        {
            // Wraps each single filter value in a one-element array. A null filter stays null and
            // means no filtering.
            return GetSchedules(taskTypeFilter.HasValue ? new TaskType[] { taskTypeFilter.Value } : null, startDateBefore, stateFilter.HasValue ? new State[] { stateFilter.Value } : null);
        }

        /// <summary>
        /// This is an iterator, so the query runs only when enumeration begins. The connection
        /// stays open until the enumeration ends or is disposed.
        /// </summary>
        public static IEnumerable<Schedule2> GetSchedules(TaskType[] taskTypeFilter, DateTime? startDateBefore, State[] stateFilter)
        {
            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {
                DotSqlBuilder b = db.DotSql.Select.All.From.Tbl("Schedule2");

                if (taskTypeFilter != null && taskTypeFilter.Length > 0)
                {
                    // The enum codes are written straight into the SQL as an IN list. For example,
                    // SuppliesUsage and FlatrateMonthly give "TaskType IN (100,101)".
                    b = b.Util.AndWhere().Fld("TaskType").In.LP;
                    for (int i = 0; i < taskTypeFilter.Length; i++)
                        b.AddSql(((int)taskTypeFilter[i]) + (i < taskTypeFilter.Length - 1 ? "," : ""));
                    b = b.RP;
                }

                // Keeps schedules whose StartDate is on or before the given time.
                if (startDateBefore.HasValue)
                    b.Util.AndWhere().Fld("StartDate").LE.Val(startDateBefore.Value);

                if (stateFilter != null && stateFilter.Length > 0)
                {
                    // The parentheses group the OR so that rows with a NULL State also match,
                    // alongside the listed states.
                    b = b.Util.AndWhere().LP.Fld("State").In.LP;
                    for (int i = 0; i < stateFilter.Length; i++)
                        b.AddSql(((int)stateFilter[i]) + (i < stateFilter.Length - 1 ? "," : ""));
                    b = b.RP.Or.Fld("State").Is.Null.RP;
                }
  
                b.GetReader();    
                while (db.Read())
                    yield return new Schedule2
                    {
                        Id = db.ReadInt0("ID"),
                        TaskType = (TaskType)db.ReadInt0("TaskType"),
                        StartDate = db.ReadDt("StartDate"),
                        Interval = (Interval)db.ReadInt0("Interval"),
                        Options = Schedule2.XmlString2Options(db.ReadStrE("Options")),
                        EmailTo = db.ReadIntN("EmailTo"),
                        LastProcessingStarted = db.ReadDtn("LastProcessingStarted"),
                        LastProcessingFinished = db.ReadDtn("LastProcessingFinished"),
                        State = (State)db.ReadInt0("State")
                    };
            }
        }

        public static Schedule2 GetSchedule(int iScheduleID)
        {
            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {
                // Returns null when no row has this id.
                if (db.DotSql.Select.All.From.Tbl("Schedule2").Where.Fld("ID").EQ.Int(iScheduleID).Read())
                    return new Schedule2
                    {
                        Id = db.ReadInt0("ID"),
                        TaskType = (TaskType)db.ReadInt0("TaskType"),
                        StartDate = db.ReadDt("StartDate"),
                        Interval = (Interval)db.ReadInt0("Interval"),
                        Options = Schedule2.XmlString2Options(db.ReadStrE("Options")),
                        EmailTo = db.ReadIntN("EmailTo"),
                        LastProcessingStarted = db.ReadDtn("LastProcessingStarted"),
                        LastProcessingFinished = db.ReadDtn("LastProcessingFinished"),
                        State = (State)db.ReadInt0("State")
                    };
                else
                    return null;
            }
        }

        public void ProcessTasks()
        {
            bool abort = false;
            // Runs all due tasks with no way to stop early.
            ProcessTasks(ref abort);
        }

        public void ProcessTasks(ref bool abort)
        {
            foreach (Schedule2 sh in GetSchedules(null, DateTime.Now, State.Active))
            {
                // Abort is checked before each schedule only. A run that has already started goes
                // on to finish.
                if (abort)
                    break;
                // A schedule that has never finished a run is measured from DateTime.MinValue.
                DateTime nextRunTime = GetNextRunTime(sh.StartDate, sh.LastProcessingFinished ?? DateTime.MinValue, sh.Interval);
                if (DateTime.Now >= nextRunTime)
                {
                    sh.Process();
                }
            }
        }

        public static DateTime GetNextRunTime(DateTime startDate, DateTime lastRunTime, Interval interval)
        {
            TimeSpan span=GetIntervalTimeSpan(interval);
            // Hourly, daily and weekly intervals have a fixed length. Monthly does not, so it
            // takes its own path. Any other value throws.
            if (span != TimeSpan.Zero)
                return GetNextRunTime(startDate, lastRunTime, span);
            if (interval == Scheduling.Interval.Monthly)
                return GetNextMonthlyRuntime(startDate, lastRunTime);
            throw new ArgumentException("The specified interval is not supported.", "interval");
        }

        public static DateTime GetNextRunTime(DateTime startDate, DateTime lastRunTime, TimeSpan intervalTimeSpan)
        {
            // Moves forward to the next point on the grid that starts at startDate and steps by
            // the span. Example: start at 08:00 daily, last run at 15:30 the same day. The
            // difference 7:30 leaves 16:30 to add, so the result is 08:00 the next day. A
            // lastRunTime exactly on the grid gives lastRunTime plus one full span. Because %
            // keeps the sign of the dividend, a lastRunTime before startDate goes further. With
            // start 08:00 and last run at 23:59:59 the day before, the remainder is -8:00:01 and
            // the result is 08:00 one day after startDate.
            return lastRunTime.AddTicks(intervalTimeSpan.Ticks - (lastRunTime.Subtract(startDate).Ticks % intervalTimeSpan.Ticks));
        }

        private static TimeSpan GetIntervalTimeSpan(Interval interval)
        {
            switch (interval)
            {
                case Interval.Hourly:
                    return TimeSpan.FromHours(1);
                case Interval.Daily:
                    return TimeSpan.FromDays(1);
                case Interval.Weekly:
                    return TimeSpan.FromDays(7);
                default:
                    // Zero marks an interval with no fixed length.
                    return TimeSpan.Zero;
            }
        }

        private static DateTime GetNextMonthlyRuntime(DateTime startDate, DateTime lastRunTime)
        {
            // The target is startDate's day of month at startDate's time of day, first tried in
            // the month of the last run.
            if (startDate.Day <= DateTime.DaysInMonth(lastRunTime.Year, lastRunTime.Month))
            {
                DateTime thisMonth = new DateTime(lastRunTime.Year, lastRunTime.Month, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second, startDate.Millisecond);
                // Example: start on the 15th at 09:00 and last run on the 10th. The 15th of that
                // month is still ahead, so it is returned.
                if (thisMonth > lastRunTime)
                    return thisMonth;
                else
                {
                    if (lastRunTime.Month < 12)
                    {
                        // If the target day does not exist in the next month, the result skips
                        // ahead to the 1st of the month after. For example, day 31 followed by a
                        // 30-day month lands on the 1st two months on.
                        if (startDate.Day <= DateTime.DaysInMonth(lastRunTime.Year, lastRunTime.Month + 1))
                            return new DateTime(lastRunTime.Year, lastRunTime.Month + 1, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second, startDate.Millisecond);
                        else
                            return new DateTime(lastRunTime.Year, lastRunTime.Month + 2, 1, startDate.Hour, startDate.Minute, startDate.Second, startDate.Millisecond);
                    }
                    else
                        return new DateTime(lastRunTime.Year+1, 1, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second, startDate.Millisecond);
                }
            }
            else
            {
                // When the target day does not exist in the last run's month, such as day 31 in a
                // 30-day month, the next run is the 1st of the following month.
                return new DateTime(lastRunTime.Year , lastRunTime.Month + 1, 1, startDate.Hour, startDate.Minute, startDate.Second, startDate.Millisecond);
            }
        }
    }
}
