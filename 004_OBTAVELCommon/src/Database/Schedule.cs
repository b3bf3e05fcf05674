/*
 * Maps rows of the Schedule table to Data objects and back. GetDbTable describes the table's
 * columns and indexes, and Save chooses between insert and update. Select, Get and ReadById read
 * rows through the database object's reader, and separate setters stamp single processing-time
 * columns. Intervals holds the interval codes and a name parser. Data carries the nullable column
 * values and parses its query string into name/value pairs on first use.
 */
namespace OBTAVEL.Common.Database
{
	using System; 
	using System.Collections.Generic; 
	using PSVCore;
	using OBTAVEL.DataDict; 

	public class Schedule
	{
		private const string tableName = "Schedule"; 

		// schedule types
		public class Intervals
		{
			/// <summary>
			/// The codes are not in declaration order: FifteenMinutes is 6, the largest, so
			/// IsValueValid's range -1..6 covers every constant.
			/// </summary>
			public const int None		= -1; 
			public const int OneTime	= 0;
			public const int FifteenMinutes = 6; 
			public const int Hourly		= 1;
			public const int Daily		= 2;
			public const int Weekly		= 3;
			public const int Monthly	= 4;
			public const int Yearly		= 5;
	
			public static int Parse(string name)
			{
				// Null, empty and unknown names all return int.MinValue, which IsValueValid
				// rejects, so "none" (-1) stays distinct from no match. Matching goes through
				// ToLower, so "DAILY" also gives 2.
				if(string.IsNullOrEmpty(name)) 
					return int.MinValue; 
				switch(name.ToLower())
				{
						case "none"		: return None; 
						case "onetime"	: return OneTime;
						case "15min"	: return FifteenMinutes; 
						case "hourly"	: return Hourly; 
						case "daily"	: return Daily; 
						case "weekly"	: return Weekly; 
						// Both "monthly" and the spelling "montly" map to Monthly.
						case "monthly"	: 
						case "montly"	: return Monthly; 
						case "yearly"	: return Yearly;
				}
				return int.MinValue; 
			}

			public static bool IsValueValid(int value)
			{
				return !(value < None || value > FifteenMinutes); 
			}
		}

		public static DbTable GetDbTable()
		{
			// get the query, datadictionary info from template
			DbTable table = new DbTable(tableName);
			// Only SC_ID is declared with false in the fourth argument, and the PrimaryKey index
			// covers it. ActionID and ModifiedBy each get their own index.
			table.AddField("SC_ID", DType.int_type, 4, false).
					AddField("Type", DType.int_type, 4, true).  
					AddField("DateTime", DType.date_time_type, 8, true).  
					AddField("Interval", DType.int_type, 4, true).   
					AddField("ActionID", DType.int_type, 4, true).   
					AddField("QueryString", DType.memo_type, 536870910, true).  
					AddField("ModifiedBy", DType.int_type, 4, true).  
					AddField("EmailTo", DType.int_type, 4, true).  
					AddField("LastProcessingStarted", DType.date_time_type, 8, true).    
					AddField("LastProcessingFinished", DType.date_time_type, 8, true).    
					AddField("CompletedTo", DType.date_time_type, 8, true).    
					AddField("Description", DType.string_type, 255, true).    
					AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("SC_ID")).  
					AddIndex("ActionID", false, false, DbSchema.CSV2List("ActionID")).  
					AddIndex("U_ID", false, false, DbSchema.CSV2List("ModifiedBy")); 
			return table; 
		}

		public static int Interval2DDKey(int interval)
		{
			// None and any code not listed here return 0.
			switch(interval)
			{
				case Intervals.OneTime	: return 1828;		//OneTime; 
				case Intervals.FifteenMinutes: return 2284; 
				case Intervals.Hourly	: return 1914;		//Hourly; 
				case Intervals.Daily	: return 1829;		//Daily; 
				case Intervals.Weekly	: return 1830;		//Weekly; 
				case Intervals.Monthly	: return 1831;		//Monthly; 
				case Intervals.Yearly	: return 1832;		//Yearly; 
			}
			return 0; 
		}

		// calculate the period to precess depending on current time and interval 
		public static DateTime? CalcStartOfInterval(Data data, DateTime dtEnd)
		{
			// Returns null when interval or dateTime is missing. Only Daily, Weekly and Monthly
			// produce a start, so OneTime, Hourly and the rest return null.
			if(!data.interval.HasValue || !data.dateTime.HasValue)
				return null; 
			DateTime now = data.dateTime.Value; 
			// Daily steps back one day from dtEnd, and Weekly steps back seven.
			if(data.interval == Intervals.Daily)
				return dtEnd.Subtract(new TimeSpan(1, 0, 0, 0));
			if(data.interval == Intervals.Daily || data.interval == Intervals.Weekly)
				return dtEnd.Subtract(new TimeSpan(7, 0, 0, 0)); 
			if(data.interval == Intervals.Monthly)
			{
				// Uses the calendar month before dtEnd, with the day clamped to that month's
				// length. The time comes from the schedule's dateTime with seconds set to zero.
				// For example, dtEnd in March with dateTime on the 31st at 08:30 gives the last
				// day of February at 08:30:00. A January dtEnd gives December of the year before.
				int year = dtEnd.Month > 1 ? dtEnd.Year : dtEnd.Year - 1;
				int month = dtEnd.Month > 1 ? dtEnd.Month - 1 : 12;
				return new DateTime(year, month, Math.Min(now.Day, DateTime.DaysInMonth(year, month)), now.Hour, now.Minute, 0);  
			}
			return null;  
		}

		public static int Insert(ObtavelDatabase pdb, Data data)
		{
			// The new id is written back into data before the insert, so the caller sees it after
			// Save.
			data.sc_id = pdb.GetNextID(tableName, "SC_ID");  
			return pdb.Insert(tableName, 
				GetObjects(data, true)
				).Exec(); 
		}

		public static int Update(ObtavelDatabase pdb, Data data)
		{
			return Update(pdb, data.sc_id, 
				GetObjects(data, false)
				); 
		}

		public static int Update(ObtavelDatabase pdb, int sc_id, object[] aNameValue)
		{
			return pdb.Update(tableName, 
				aNameValue
				).Where.Fld("SC_ID").EQ.Int(sc_id).Exec(); 
		}

		/// <summary>
		/// Builds an alternating name, value array. Only Type, Interval, DateTime, QueryString and
		/// Description are written, so Insert and Update leave ActionID, ModifiedBy, EmailTo and
		/// the processing columns untouched. SC_ID is added only for inserts.
		/// </summary>
		private static object[] GetObjects(Data data, bool includeSC_ID)
		{
			List<object> list = new List<object>(); 
			
			list.Add("Type"); 
			list.Add(data.type);    
			list.Add("Interval"); 
			list.Add(data.interval);    
			list.Add("DateTime"); 
			list.Add(data.dateTime);    
			list.Add("QueryString"); 
			list.Add(data.queryString);    
			list.Add("Description"); 
			list.Add(data.description);    
			if(includeSC_ID)
			{
				list.Add("SC_ID"); 
				list.Add(data.sc_id);    
			}
			return list.ToArray(); 
		}

		public static int Save(ObtavelDatabase pdb, Data data)
		{
			// An sc_id of 0 marks a schedule not yet stored, because Insert assigns the id.
			if (data.sc_id != 0)
				return Update(pdb, data);
			else // Insert new Schedule
			{
				return Insert(pdb, data);
			}
		}

		public static IEnumerable<Data> Select(ObtavelDatabase pdb, int type)
		{
			// As an iterator, this runs the query only when enumeration begins, then reads rows
			// one at a time from the database object's reader.
			pdb.DotSql.Select.All.From.Tbl(tableName).Where.
					Fld("Type").EQ.Int(type).GetReader(); 

			while(pdb.Read())
			{
				yield return ReadData(pdb); 
			}
		}

		private static Data ReadData(ObtavelDatabase pdb)
		{
			Data data = new Data(); 
			data.sc_id = pdb.ReadInt0("SC_ID"); 
			data.type = pdb.ReadIntN("Type");				 
			data.dateTime = pdb.ReadDtn("DateTime");				 
			data.interval = pdb.ReadIntN("Interval");				 
			data.actionId = pdb.ReadIntN("ActionId");				 
			data.queryString = pdb.ReadStrN("QueryString");				 
			data.modifiedBy = pdb.ReadIntN("ModifiedBy");				 
			data.lastProcessingStarted = pdb.ReadDtn("LastProcessingStarted");				 
			data.lastProcessingFinished = pdb.ReadDtn("LastProcessingFinished");				 
			data.completedTo = pdb.ReadDtn("completedTo");				 
			data.description = pdb.ReadStrN("Description");				 
			data.emailTo = pdb.ReadIntN("EmailTo");				 
			return data; 
		}

		public static Data Get(ObtavelDatabase pdb, int type)
		{
			// The lookup returns the first row of the given type, or a default with that type
			// when no row exists.
			foreach(Data data in Select(pdb, type))
			{
				return data; 
			}
			return new Data() { type = type }; 
		}  

		public static Data ReadById(ObtavelDatabase pdb, int sc_id)
		{
			pdb.DotSql.Select.All.From.Tbl(tableName).Where.Fld("SC_ID").EQ.
				Int(sc_id).GetReader(); 

			// Returns null when no row matches, whereas Get returns a default Data.
			if(!pdb.Read()) return null; 

			return ReadData(pdb); 
		}

		private static void UpdateValue(ObtavelDatabase pdb, int sc_id, string name, object value)
		{
			// Sets one column on the row with the given id.
			pdb.DotSql.Update.Tbl(tableName).Set.Fld(name).EQ.Val(value).Where.Fld("SC_ID").EQ.Val(sc_id).Exec(); 
		}

		public static void Update_LastProcessingFinished(ObtavelDatabase pdb, int sc_id)
		{
			// Stamps local time from DateTime.Now.
			UpdateValue(pdb, sc_id, "LastProcessingFinished", DateTime.Now); 
		}

		public static void Update_LastProcessingStarted(ObtavelDatabase pdb, int sc_id)
		{
			UpdateValue(pdb, sc_id, "LastProcessingStarted", DateTime.Now); 
		}

		public static void Update_CompletedTo(ObtavelDatabase pdb, int sc_id, DateTime dt)
		{
			UpdateValue(pdb, sc_id, "CompletedTo", dt); 
		}



		#region data class 
		public class Data
		{
			public int sc_id;
			public int? type;
			public int? interval; 
			public int? actionId; 
			public int? modifiedBy; 
			public int? emailTo; 
			public DateTime? dateTime; 
			public DateTime? lastProcessingStarted; 
			public DateTime? lastProcessingFinished; 
			public DateTime? completedTo; 
			public string queryString;  
			public string description;  
			/// <summary>
			/// Built on the first dqs access; changing queryString later does not rebuild it.
			/// </summary>
			private Dictionary<string, string> _dqs; 
			public Dictionary<string, string> dqs 
			{
				get
				{
					if(_dqs == null) 
					{
						ParseQueryString();   
					}
					return _dqs; 
				}
			}

			// parse query string as dictionary 
			private void ParseQueryString()
			{
				_dqs = new Dictionary<string,string>();
				if(string.IsNullOrEmpty(queryString)) return; 
				// Splits on '&' and then at the first '='. So "a=1&b=x=y&c" gives a as "1" and b
				// as "x=y", and drops c. A repeated name keeps its last value, and values are not
				// URL-decoded.
				foreach(string nvp in queryString.Split('&'))
				{
					int index = nvp.IndexOf('=');
					if(index >= 0)
					{
						string name = nvp.Substring(0, index); 
						string val	= nvp.Substring(index + 1);
						_dqs[name] = val;
					}
				}
			}

			// get parameter value
			public string qs(string name)
			{
				if(!dqs.ContainsKey(name))  
					return null; 
				return dqs[name]; 
			}

			// get parameter value 
			public int? iqs(string name)
			{
				// Returns null for a missing, empty or non-integer value.
				if(!dqs.ContainsKey(name) || string.IsNullOrEmpty(dqs[name])) 
					return null; 
				int ival; 
				if(!int.TryParse(dqs[name], out ival))
					return null; 
				return ival; 

			}

			// get bool value of query parameter 
			public bool bqs(string name)
			{
				// True for any non-empty value, including "0" or "false".
				return dqs.ContainsKey(name) && !string.IsNullOrEmpty(dqs[name]);
			}
		}
		#endregion
	}
}
