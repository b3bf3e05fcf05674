/*
 * Builds a printer supplies CSV report from an XML document. Each printer's supply elements become
 * start and end readings that are projected to a replacement date, filtered by optional day and
 * percent thresholds, and stored as rows sorted by days to change. The same readings feed a per
 * model and supply forecast of replacements within fixed day windows, with the mean and standard
 * deviation of estimated supply life. FormatCSV calls ProcessXml first, which resets the instance
 * dictionaries, then writes the forecast, stats and supplies sections into one shared
 * StringBuilder.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using OBTAVEL.Common;
using System.Text;

namespace OBTAVEL.Web
{
    public class Reports_CSV
    {
        #region fields

        /// <summary>
        /// Printer attribute names appended after the supply columns of each row; their order must
        /// match the header printed by FormatSortedCSV.
        /// </summary>
        List<string> csvFields;

		/// <summary>
		/// Finished CSV rows keyed by padded days to change, p_id and supply type, so enumerating
		/// values yields rows ordered by urgency.
		/// </summary>
		SortedDictionary< string, string > sdSupplies;

		/// <summary>
		/// Summed projected replacement counts keyed "model|supply|day".
		/// </summary>
		SortedDictionary<string, int> forecast;
		/// <summary>
		/// Per "model|supply" statistics of daysMax; only entries with data produce forecast rows.
		/// </summary>
		SortedDictionary<string, Stats> modelSuppyStats;

        #endregion

        /// <summary>
        /// tsDataProcessing is only printed; Report Time covers parsing plus formatting measured
        /// from start.
        /// </summary>
        public string FormatCSV(XmlDocument xd, TimeSpan tsDataProcessing)
        {
            DateTime start = DateTime.Now;
            int cPrinters = ProcessXml(xd);
            // ProcessXml uses sb as a scratch buffer for each row, so it must be cleared after
            // that call, not before.
            sb.Length = 0;

			sb.AppendLine("*Forecast*");
			FormatForecastCSV();
			sb.AppendLine("*Stats*");
            sb.AppendLine("Devices:," + cPrinters);
			sb.AppendLine("Supplies:," + sdSupplies.Count);
			sb.AppendLine("Min Days For Forecast:," + minDaysForForecast);
			sb.AppendLine("Data Time:," + tsDataProcessing);
            sb.AppendLine("Report Time:," + (DateTime.Now - start));

			sb.AppendLine("\r\n*Supplies*");
			FormatSortedCSV();
            return sb.ToString();
        }

        #region process XML
        /// <summary>
        /// "//printer" matches printer elements at any depth, but only direct supply children are
        /// read; printers without supplies still count.
        /// </summary>
        private int ProcessXml(XmlDocument xd)
        {
            // Thresholds change only when the root attribute exists and parses as an integer,
            // otherwise earlier values remain.
            ExtractMaxDaysPercentage(xd);

            sdSupplies = new SortedDictionary<string, string>();
			forecast = new SortedDictionary<string, int>();

            modelSuppyStats = new SortedDictionary<string, Stats>();

            MakeFieldsList();

			int cPrinters = 0;

			foreach (XmlElement xe in xd.SelectNodes("//printer") )
            {
				cPrinters ++;

                foreach (XmlElement xeSupp in xe.SelectNodes("supply"))
                {
                    string suppliesType = xeSupp.GetAttribute("type").Replace("_", " ");
					Xe2CsvDir(xe, suppliesType, xeSupp);
                }
            }
            return cPrinters;
        }

        void ExtractMaxDaysPercentage(XmlDocument xd)
        {
            // set percent, days to max in use.
            XmlElement xeRoot = xd.DocumentElement;
            const string aShowRedDays = "ShowRedDays"; // <Spec ShowRedDays="30" ShowRedPercent="5">
            const string aShowRedPercent = "ShowRedPercent";
            int value;
            if (xeRoot.HasAttribute(aShowRedDays) && Int32.TryParse(xeRoot.GetAttribute(aShowRedDays), out value))
                inMaxDays = value;

            if (xeRoot.HasAttribute(aShowRedPercent) && Int32.TryParse(xeRoot.GetAttribute(aShowRedPercent), out value))
                inMaxPercent = value;
        }

        /// <summary>
        /// The first four fixed names plus the report properties line up with the
        /// P_ID,Address,Model,Name and property headers.
        /// </summary>
        void MakeFieldsList()
        {
            csvFields = new List<string>();

            csvFields.Add("p_id");
            csvFields.Add("address");
            csvFields.Add("model");
            csvFields.Add("name");

            foreach (PsvProperty prop in PsvConfig.ReportProperties)
            {
                string fieldname = Reports.GetXmlAttrNameForProperty(prop);
                csvFields.Add(fieldname);
            }
        }

        void FormatSortedCSV()
        {
			// csv header row
			sb.Append("SuppliesType,");
			sb.Append("DaysToChange,DateChange,");
			sb.Append("PercentLeft,DaysMax,DateStart,ValueStart,DateEnd,ValueEnd,ValueMax,");
			sb.Append("P_ID,Address,Model,Name,");
			foreach (PsvProperty prop in PsvConfig.ReportProperties)
			{
				string fieldname = Reports.GetPropertyName(prop);
				sb.Append(EncodeCsvField(fieldname) + ",");
			}
			sb.AppendLine();

			foreach (string csv in sdSupplies.Values)
			{
				sb.AppendLine(csv);
			}
        }

        /// <summary>
        /// A supply without percentLeft is dropped from both the table and the forecast. With
        /// inMaxPercent 5, "12%" fails the filter; with inMaxDays 30, a missing projection or 45
        /// days fails it.
        /// </summary>
        void Xe2CsvDir(XmlElement xePrinter, string suppliesType, XmlElement xeSupp)
        {
            string percentLeft = xeSupp.GetAttribute("percentLeft");

            if (string.IsNullOrEmpty(percentLeft))
                return;

			bool pass = true;
			{
				if (inMaxPercent.HasValue)
				{
					int nRemove;

					if (!Int32.TryParse(percentLeft.Replace("%", ""), out nRemove))
						pass = false;
					else if (nRemove > inMaxPercent.Value)
						pass = false;
				}
			}

			ValStartEnd val =  GetValStartEnd(xeSupp);
			if(inMaxDays.HasValue)
			{
			if ( null == val || val.daysToChange==null || val.daysToChange > inMaxDays)
			{
				pass = false;
			}
			}
			if (pass)
			{
				// sb is reset for each row; the finished row is copied into sdSupplies before the
				// next reuse.
				sb.Length = 0;
				sb.Append(suppliesType + ",");

				if(val!=null && val.daysToChange!=null)
				sb.Append(val.daysToChange < 0 ? "0" : val.daysToChange > 90 ? "90+" : val.daysToChange.ToString()).Append(",");
				else
				sb.Append( "" ).Append(",");

				if (val != null && val.dtChange != null)
				sb.Append(val.daysToChange < 0 ? "Overdue" : val.dtChange.Value.ToString("yyyy-MM-dd")).Append(",");
				else
				sb.Append( "" ).Append(",");

				AddXeAttr(sb, xeSupp, "percentLeft");
				// When the readings could not be parsed, the raw attributes are written instead of
				// computed values.
				sb.Append(val==null?"":""+val.daysMax).Append(",");
				sb.Append(val == null ? xeSupp.GetAttribute("startDate"):val.dtStart.ToString("yyyy-MM-dd")).Append(",");
				sb.Append(val == null ? xeSupp.GetAttribute("startValue"):val.vStart.ToString()).Append(",");

				DateTime dtEndParsed;
				sb.Append(val == null ? (DateTime.TryParse( xeSupp.GetAttribute("endDate"), out dtEndParsed) ? dtEndParsed.Date.ToString("yyyy-MM-dd") : ""):val.dtEnd.ToString("yyyy-MM-dd")).Append(",");
				sb.Append(val==null?xeSupp.GetAttribute("currentValue"):val.vEnd.ToString()).Append(",");
				sb.Append(val==null?xeSupp.GetAttribute("maximumValue"):val.vMax.ToString()).Append(",");

				foreach (string fieldname in csvFields)
				{
					AddXeAttr(sb, xePrinter, fieldname);
				}

				// add it and key it on supplies type, days left
				AddToSorted(val==null?null:val.daysToChange, suppliesType, xePrinter.GetAttribute("p_id")	, sb.ToString());
			}

			{
				// The forecast is updated even for supplies filtered out of the table.
				string model = xePrinter.GetAttribute("model");
				AddToForecast(model, suppliesType, val); 
			}
        }

		/// <summary>
		/// Returns null when any required reading is missing or fails to parse. A percent current
		/// value forces the maximum to 100, and a K suffix on the maximum becomes thousands, e.g.
		/// "5K" gives 5000.
		/// </summary>
		ValStartEnd GetValStartEnd(XmlElement xe)
		{			
			string percentLeft = xe.GetAttribute("percentLeft");
			string changeByDate = xe.GetAttribute("changeByDate");
			string daysLeft = xe.GetAttribute("daysLeft");
			string dateStart = xe.GetAttribute("startDate"); 
			string valueStart = xe.GetAttribute("startValue"); 
			string valueCurrent = xe.GetAttribute("currentValue"); 
			string valueMax = xe.GetAttribute("maximumValue"); 
			string dateEnd = xe.GetAttribute("endDate"); 

			if(String.IsNullOrEmpty(dateStart) || String.IsNullOrEmpty(valueStart) || String.IsNullOrEmpty(dateEnd) || String.IsNullOrEmpty(valueCurrent))
				return null;
			// scale %
			if(valueCurrent.EndsWith("%"))
			{
				valueCurrent = valueCurrent.Replace("%","");
				valueMax = "100";
			}
			valueStart = valueStart.Replace("%","");
			// 0K  00k  000K
			valueMax = valueMax.ToUpper().Replace("K","000");

			if (String.IsNullOrEmpty(valueMax))
				return null;

			ValStartEnd val = new ValStartEnd();
			if(!Int32.TryParse(valueStart, out val.vStart) || !DateTime.TryParse(dateStart, out val.dtStart) || !Int32.TryParse(valueCurrent, out val.vEnd) || !DateTime.TryParse(dateEnd, out val.dtEnd) || !Int32.TryParse(valueMax, out val.vMax))
				return null;
			return val;
		}

		/// <summary>
		/// Missing attributes yield an empty field; a comma always follows, so rows end with a
		/// trailing comma.
		/// </summary>
		static void AddXeAttr(StringBuilder sb, XmlElement xe, string attr)
		{
			string fieldvalue = xe.GetAttribute(attr);

			sb.Append(EncodeCsvField(fieldvalue));
			sb.Append(",");
		}

		/// <summary>
		/// Adding 999999 keeps negative values positive so the right-aligned key sorts numerically:
		/// -5 becomes " 999994", 12 becomes "1000011", and no projection becomes 9999999, which
		/// sorts last. An identical key replaces the earlier row.
		/// </summary>
		void AddToSorted(int? daysToChange, string suppliesType, string p_id, string csv)
		{
			//key it on supplies type, days left
			if (!daysToChange.HasValue)
				daysToChange = 9999999;
			else
				daysToChange += 999999;
			string sKey = String.Format("{0,7}", daysToChange.Value) + "|" + p_id + "|" + suppliesType;

			sdSupplies[sKey] = csv;
		}

		/// <summary>
		/// With minDaysForForecast above zero, readings spanning fewer days are ignored. Only
		/// positive replacement counts are added, summed over every printer of the same model and
		/// supply. A null daysMax is still recorded, counted as no data.
		/// </summary>
		void AddToForecast(string model, string supply, ValStartEnd v)
		{
			if (v == null || !v.daysToChange.HasValue)
				return;

			if(minDaysForForecast > 0)
			{
				if(v.dtEnd.Subtract( v.dtStart).TotalDays < minDaysForForecast)
					return;
			} 

			string modelSupply = model + "|" + supply;

			foreach (int day in aForecastIntervalsDays)
			{
				string keyModelSupplyDay = modelSupply + "|" + day;

				int? val = v.ChangesForecast(day);
				if(val!=null && val > 0 )
				{
					forecast[keyModelSupplyDay] = (forecast.ContainsKey(keyModelSupplyDay) ? forecast[keyModelSupplyDay] : 0) + val.Value;
				}
			}

			if (!modelSuppyStats.ContainsKey(modelSupply))
				modelSuppyStats.Add(modelSupply, new Stats() { name = modelSupply });
			modelSuppyStats[modelSupply].Add(v.daysMax);
		}

		/// <summary>
		/// Each day interval is a column; a cell stays empty when no count was added. The leading
		/// comma before "Count No Min Days" leaves a blank column, matched by the extra comma in
		/// each row.
		/// </summary>
		void FormatForecastCSV()
		{
			sb.Append("Model,Supply,");
			foreach (int day in aForecastIntervalsDays)
			{
				sb.Append(day + " days,");
			}
			sb.Append(",Count No Min Days,Count,DaysMax Mean,Standard Deviation,");
			sb.AppendLine();

			foreach (var stats in modelSuppyStats.Values)
			{

				if (stats.countData != 0)
				{
					string modelSupply = stats.name;
					sb.Append(modelSupply.Replace('|', ',') + ",");

					foreach (int day in aForecastIntervalsDays)
					{
						string keyModelSupplyDay = modelSupply + "|" + day;
						if (forecast.ContainsKey(keyModelSupplyDay))
						{
							sb.Append(forecast[keyModelSupplyDay]);
						}
						sb.Append(',');
					}

					sb.Append(",");
					sb.Append(stats.countNoData);

					// Mean and deviation are truncated to integers.
					sb.Append("," + stats.countData + "," + ((int)stats.Mean) + "," + ((int)stats.StandardDeviation) + ",");

					sb.AppendLine();
				}
			}
			sb.AppendLine();
		}

		/// <summary>
		/// Keeps running sums so Variance is mean of squares minus squared mean; values 10 and 20
		/// give sum 30, squares 500, mean 15, variance 25, deviation 5. Mean divides by countData,
		/// so callers read it only when countData is nonzero.
		/// </summary>
		class Stats
		{
			public string name;

			public int countData;
			public int countNoData;

			public double sum;
			public double sumSquares;

			public void Add(int? value)
			{
				if (value.HasValue)
				{
					countData++;
					double val = value.Value;
					sum += val;
					sumSquares += val * val;
				}
				else
				{
					countNoData++;
				}
			}

			public double Mean { get { return sum / countData; } }
			public double Variance { get { return sumSquares / countData - Mean * Mean; } }
			public double StandardDeviation { get { return Math.Sqrt(Variance); } }
		}
        #endregion

        /// <summary>
        /// Quotes a value only when it contains a comma, doubling inner quotes: a,"b becomes
        /// "a,""b".
        /// </summary>
        static string EncodeCsvField(string value)
        {
            if (value == null || value.IndexOf(',') < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        // sb output
        StringBuilder sb = new StringBuilder();

		/// <summary>
		/// minDaysForForecast 0 disables the span check; null thresholds disable filtering.
		/// </summary>
		public int minDaysForForecast = 0;
		public int? inMaxPercent = null;
		public int? inMaxDays = null;
		
		/// <summary>
		/// Forecast windows in days, from today up to three years; each becomes a forecast column.
		/// </summary>
		List<int> aForecastIntervalsDays = new List<int>(new int[] { 0, 7, 14, 30, 60, 90, 365, 365 * 3 });
    }

	/// <summary>
	/// Two readings of one supply counter, start and end, with its capacity vMax, used to
	/// extrapolate usage linearly.
	/// </summary>
	class ValStartEnd
	{
		public int vStart;
		public int vEnd;
		public int vMax;

		public DateTime dtStart;
		public DateTime dtEnd;
		// days used.
		public int? daysMax
		{
			// Days a full supply lasts at the observed rate: elapsed days times vMax over the
			// change. 100 to 60 over 20 days with vMax 100 gives 20*100/40 = 50. Equal readings
			// give null.
			get
			{
				int? daysMax;
				try
				{
					if (vStart == vEnd)
					{
						daysMax = null; // can't convert no days equal.
					}
					else if (vEnd < vStart)
					{ // regular down... no refresh
						TimeSpan deltaT = dtEnd - dtStart;
						daysMax = (int)(deltaT.TotalDays * vMax / (vStart - vEnd));
					}
					else
					{
						daysMax = (int)((dtEnd - dtStart).TotalDays * vMax / (vEnd - vStart));
					}
				}
				catch (Exception e)
				{
					daysMax = null;
				}
				return daysMax;
			}
		}

		/// <summary>
		/// A falling counter is extrapolated to zero on an absolute seconds timeline: start 100 at
		/// day 0 and 60 at day 20 gives (20*100 - 0*60)/40 = day 50. A rising counter is projected
		/// forward to vMax: 0 to 40 over 20 days with vMax 100 adds 20*60/40 = 30 days after dtEnd.
		/// A date out of range raises an exception, caught as null.
		/// </summary>
		public DateTime? dtChange
		{
			get
			{
				double deltaT, backupMin;
				
				DateTime? calcChange;
				try
				{
					if (vEnd == vStart)
					{
						calcChange = null; // can't convert no days equal.
					}
					else if (vEnd < vStart)
					{ // regular down... no refresh
						deltaT = dtEnd.Subtract(DateTime.MinValue).TotalSeconds;
						backupMin = dtStart.Subtract(DateTime.MinValue).TotalSeconds;
						double deltaFiller = (deltaT * vStart - backupMin * vEnd)
							/ (vStart - vEnd);

						calcChange = DateTime.MinValue.AddSeconds(deltaFiller);
					}
					else
					{
						deltaT = (dtEnd - dtStart).TotalSeconds;
						double deltaFiller = deltaT * (vMax - vEnd) / (vEnd - vStart);

						calcChange = dtEnd.AddSeconds(deltaFiller);
					}
				}
				catch (Exception e)
				{
					calcChange = null;
				}
				return calcChange;
			}
		}
		/// <summary>
		/// Whole calendar days from today to the change date, negative once it has passed.
		/// </summary>
		public int? daysToChange
		{
			get
			{
				int? vRet;
				try
				{
					DateTime? dtChange = this.dtChange;

					int? changeByDate = (dtChange == null ? null : new int?((int)(dtChange.Value.Date - DateTime.Now.Date).TotalDays));
					vRet = changeByDate;
				}
				catch (Exception e)
				{
					vRet = null;
				}
				return vRet;
			}
		}

		/// <summary>
		/// Returns 0 when the first change falls after the window, otherwise one change plus one
		/// per full daysMax: daysToChange 10, daysMax 50 and a 90 day window give 1 + 80/50 = 2 by
		/// integer division.
		/// </summary>
		public int? ChangesForecast(int daysForecast)
		{
			int? inProjChanges;
			try
			{
				int? daysMax = this.daysMax;
				int? daysToChange = this.daysToChange;
				//days per change
				if (daysMax == null || daysMax == 0 || daysToChange == null)
				{
					inProjChanges = null;
				}
				else
				{
					if (daysForecast < daysToChange)
					{
						inProjChanges = 0;
					}
					else
					{
						inProjChanges = 1 + (daysForecast - daysToChange.Value) / daysMax.Value;
					}
				}
			}
			catch (Exception e)
			{
				inProjChanges = null;
			}
			return inProjChanges;
		}
	}
}
