/*
 * Keeps the configured working-time periods as a DataTable loaded from PsvConfig.WorkingTime, and
 * puts the instance into the session under "WorkingHours". UpdateWorkingHoursTable and
 * DeleteWorkingHoursRecord change a row chosen by its 1-based position and then call
 * SaveWorkingHoursToDB. That method turns the rows back into WorkingTime items, keeps the table,
 * refreshes the session entry and writes the string form back to PsvConfig.WorkingTime. Every
 * constructor and save call needs HttpContext.Current with a session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Web;
using System.Web.SessionState;

using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    /// <summary>
    /// 工作时间维护类
    /// </summary>
    public class WorkiHoursDS
    {
        // 保存工作时间的DataTable:
        // 1.DataTable对象对字段的操作性能要比List<WorkingTime>好很多
        // 2.页面方面的显示等都能直接用DataTable
        //   例如.DataGrid的DataSource就要DataTable或DataView类型的对象
        private DataTable m_dtWorkingHours;

        /// <summary>
        /// 构造函数：进页面时，从数据库更新最新的工作时间信息到Session
        /// </summary>
        public WorkiHoursDS()
        {
            // 更新工作时间
            if (m_dtWorkingHours == null)
            {
                // The field is null on every new instance, so each construction reads the
                // configuration again before replacing the session entry.
                m_dtWorkingHours = GetWorkingHoursFromDB();
            }

            // 存储到Session中
            HttpContext.Current.Session["WorkingHours"] = this;
        }

        #region WorkingHours
        /// <summary>
        /// 读取数据库中的工作时间，转成DataTable
        /// </summary>
        /// <returns>返回工作时间信息的DataTable</returns>
        public DataTable GetWorkingHoursTable()
        {
            return m_dtWorkingHours;
        }

        /// <summary>
        /// 刷新数据库中设定的工作时间
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="FromTime"></param>
        /// <param name="ToTime"></param>
        /// <param name="FromDay"></param>
        /// <param name="ToDay"></param>
        public void UpdateWorkingHoursTable(
            int ID,
            int FromTime, int ToTime,
            string FromDay, string ToDay)
        {
            // 更新DataTable中指定ID的记录
            DataRow drTar = m_dtWorkingHours.Rows[ID - 1];
            // ID picks Rows[ID - 1], the row's current position, so ID 1 is the first row. It is
            // not a lookup on the ID column.
            drTar["FromTime"] = FromTime;
            drTar["ToTime"] = ToTime;
            drTar["FromDay"] = FromDay;
            drTar["ToDay"] = ToDay;

            // 把DataTable中更改了的记录保存到数据库
            SaveWorkingHoursToDB(m_dtWorkingHours);
        }

        /// <summary>
        /// 删除指定的一条工作时间记录
        /// </summary>
        /// <param name="ID">需要删除的记录ID</param>
        public void DeleteWorkingHoursRecord(int ID)
        {
            // 更新DataTable中指定ID的记录
            DataRow drTar = m_dtWorkingHours.Rows[ID - 1];
            // Removing a row moves every later row up one position. The ID column keeps its
            // load-time values until the next load.
            m_dtWorkingHours.Rows.Remove(drTar);

            // 把DataTable中更改了的记录保存到数据库
            SaveWorkingHoursToDB(m_dtWorkingHours);
        }

        /// <summary>
        /// 内部方法，从DB获取工作时间的DataTable
        /// </summary>
        /// <returns>返回工作时间的DataTable</returns>
        public DataTable GetWorkingHoursFromDB()
        {
            // 从数据库读取工作时间
            List<OBTAVEL.Common.TimeUtil.WorkingTime> iWorkingTime = null;
            string sWorkingTimeFromDB = PsvConfig.WorkingTime;
            // An empty setting yields an empty list, which the next step fills with defaults.
            if (String.Empty == sWorkingTimeFromDB)
            {
                iWorkingTime = new List<OBTAVEL.Common.TimeUtil.WorkingTime>();
            }
            else
            {
                iWorkingTime = OBTAVEL.Common.TimeUtil.String2LWT(sWorkingTimeFromDB);
            }

            // 如果工作时间数据库中没有，默认有2条工作时间记录
            if (iWorkingTime.Count == 0)
            {
                // The default periods are Monday to Friday, 8 to 12 and 13 to 17. GetHashCode
                // stores each day's numeric value, Monday 1 and Friday 5.
                OBTAVEL.Common.TimeUtil.WorkingTime timeItem =
                    new OBTAVEL.Common.TimeUtil.WorkingTime();
                timeItem.iWorkFromDay = DayOfWeek.Monday.GetHashCode();
                timeItem.iWorkThroughDay = DayOfWeek.Friday.GetHashCode();
                timeItem.iWorkFromHour = 8;
                timeItem.iWorkToHour = 12;

                OBTAVEL.Common.TimeUtil.WorkingTime timeItem2 =
                    new OBTAVEL.Common.TimeUtil.WorkingTime();
                timeItem2.iWorkFromDay = DayOfWeek.Monday.GetHashCode();
                timeItem2.iWorkThroughDay = DayOfWeek.Friday.GetHashCode();
                timeItem2.iWorkFromHour = 13;
                timeItem2.iWorkToHour = 17;

                iWorkingTime.Add(timeItem);
                iWorkingTime.Add(timeItem2);
            }

            // 设定DataTable保存工作时间查询结果
            DataTable dtResultTable = new DataTable();
            // 建表
            dtResultTable.Columns.Add(
                new DataColumn("ID", typeof(int)));
            dtResultTable.Columns.Add(
                new DataColumn("FromTime", typeof(int)));
            dtResultTable.Columns.Add(
                new DataColumn("ToTime", typeof(int)));
            dtResultTable.Columns.Add(
                new DataColumn("FromDay", typeof(string)));
            dtResultTable.Columns.Add(
                new DataColumn("ToDay", typeof(string)));

            // 设定查询结果的DataTable：
            int iTmpID = 1;
            foreach (OBTAVEL.Common.TimeUtil.WorkingTime iTimeItem in iWorkingTime)
            {
                DataRow drResultRow = dtResultTable.NewRow();
                // IDs are numbered 1, 2, and so on in list order, matching the Rows[ID - 1]
                // lookups.
                drResultRow["ID"] = iTmpID;
                drResultRow["FromTime"] = iTimeItem.iWorkFromHour;
                drResultRow["ToTime"] = iTimeItem.iWorkToHour;
                // Days are kept as DayOfWeek text in string columns; for example, 1 becomes
                // Monday. SaveWorkingHoursToDB parses the text back with Enum.Parse.
                drResultRow["FromDay"] = (DayOfWeek)iTimeItem.iWorkFromDay;
                drResultRow["ToDay"] = (DayOfWeek)iTimeItem.iWorkThroughDay;

                dtResultTable.Rows.Add(drResultRow);
                iTmpID++;
            }

            return dtResultTable;
        }

        /// <summary>
        /// 保存当前设置的工作时间到数据库
        /// </summary>
        /// <param name="dt">需要设定的工作时间信息DataTable</param>
        public void SaveWorkingHoursToDB(DataTable dt)
        {
            // 转成List<WorkingTime>对象
            List<OBTAVEL.Common.TimeUtil.WorkingTime> iWorkingTimeList =
                new List<OBTAVEL.Common.TimeUtil.WorkingTime>();
            // Rows are converted in table order. A day text that Enum.Parse cannot read throws,
            // and nothing is stored.
            foreach (DataRow dr in dt.Rows)
            {
                OBTAVEL.Common.TimeUtil.WorkingTime iWorkingTime =
                    new OBTAVEL.Common.TimeUtil.WorkingTime();
                iWorkingTime.iWorkFromHour = (int)dr["FromTime"];
                iWorkingTime.iWorkToHour = (int)dr["ToTime"];
                iWorkingTime.iWorkFromDay = 
                    (int)(DayOfWeek)Enum.Parse(typeof(DayOfWeek),
                          dr["FromDay"].ToString());
                iWorkingTime.iWorkThroughDay =
                    (int)(DayOfWeek)Enum.Parse(typeof(DayOfWeek),
                          dr["ToDay"].ToString());
                iWorkingTimeList.Add(iWorkingTime);
            }

            // The saved table becomes the one later updates and deletes work on.
            m_dtWorkingHours = dt;

            // 保存到Session
            HttpContext.Current.Session["WorkingHours"] = this;

            // 保存到数据库中
            PsvConfig.WorkingTime = TimeUtil.LWT2String(iWorkingTimeList);
        }
        #endregion
    }
}//namespace
