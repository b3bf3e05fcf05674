/*
 * Pings the addresses of printers read from the database and tracks, per IP address, when a reply
 * last came and when the first unanswered request went out. PingAll drives one run: ReadAddresses
 * picks printers by the models field, SetRequest marks each address, and each address is then
 * pinged asynchronously. PingCompletedCallback records successes through SetResponse and returns
 * its Ping to a pool. After a fixed wait the run logs, saves a per-printer responding flag when
 * IsEnabled, and disposes the Ping objects. The address dictionary is guarded by lock(this) and
 * the pool by its own lock; code run through TryCatch records errors in lastError and the trace
 * log instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using PSVCore;
using PSVCore.Database;
using OBTAVEL.Common.Database;
using PSVCore.Web;
using OBTAVEL.Common;

namespace OBTAVEL.Common.Network {
	public class PingingNet : IDisposable {
		public static bool IsEnabled {
			get {
				return PsvConfig.UsingVLI;
			}
		}

		/// <summary>
		/// Static, so one value applies to every instance. Both SaveToDb and ResponsesHtmlTable
		/// measure silence against it.
		/// </summary>
		public static int notRespondingToleranceMinutes = 5;
		public DateTime? dtLastStarted = null;
		/// <summary>
		/// High-water mark of Ping objects created. Dispose clears the object list but keeps this
		/// number for the report.
		/// </summary>
		public int maxPingObjects;

		/// <summary>
		/// "*" selects every printer. Any other text selects printers whose model name occurs in
		/// it, ignoring case; null or empty selects none.
		/// </summary>
		public string models;
		public List<Printer> printers;
		public string lastError;

		public class Printer {
			public int id;
			public string address;
			public string ipaddress;
			public string protocol;
			public string model;
		}

		public class PingData {
			public DateTime? dtLastResponse = null;
			public DateTime? dtFirstRequestWithoutResponse = null;
		}

		/// <summary>
		/// Keyed by IP text and never cleared, so timestamps carry over from one PingAll run to the
		/// next.
		/// </summary>
		SortedDictionary<string, PingData> dIpAddress2PingData = new SortedDictionary<string, PingData>();

		List<Ping> pingObjects = new List<Ping>();
		Queue<Ping> pingPool = new Queue<Ping>();
		object pingPoolLock = new object();

		private void LogError(Exception ex) {
			lastError = string.Format("{0} @ {1}", ex.Message, DateTime.Now);
			TraceUtil.LogError(ex);
		}

		protected void TryCatch(PsvCoreBase.NoArgDelegate code) {
			try {
				code();
			} catch (Exception ex) {
				LogError(ex);
			}
		}

		/// <summary>
		/// Keeps the earliest unanswered request. For example, pings at 10:00 and 10:05 with no
		/// reply leave 10:00 stored.
		/// </summary>
		private void SetRequest(string ipAddress, DateTime dt) {
			lock (this)
			{
				PingData pingData;
				if (!dIpAddress2PingData.ContainsKey(ipAddress))
				{
					pingData = new PingData();
					dIpAddress2PingData[ipAddress] = pingData;
				}
				else
					pingData = dIpAddress2PingData[ipAddress];

				if (!pingData.dtFirstRequestWithoutResponse.HasValue)
					pingData.dtFirstRequestWithoutResponse = dt;
			}
		}

		/// <summary>
		/// Addresses not already in the dictionary are ignored. The lookup uses the reply's address
		/// text, which must equal the stored string exactly.
		/// </summary>
		private void SetResponse(string ipAddress, DateTime dt) {
			lock (this)
			{
				if (dIpAddress2PingData.ContainsKey(ipAddress))
				{
					PingData pingData = dIpAddress2PingData[ipAddress];
					pingData.dtLastResponse = dt;
					pingData.dtFirstRequestWithoutResponse = null;
				}
			}
		}

		/// <summary>
		/// Reuses a pooled Ping when one is free. Otherwise a new one is created outside the pool
		/// lock.
		/// </summary>
		private Ping GetPingObject() {
			lock (pingPoolLock)
			{
				if (pingPool.Count > 0)
				{
					TraceUtil.InstanceLogTrace("reusing ping object");
					return pingPool.Dequeue();
				}
			}

			return NewPingObject();
		}

		private Ping NewPingObject() {
			Ping retVal = new Ping();
			retVal.PingCompleted += PingCompletedCallback;
			pingObjects.Add(retVal);

			if (pingObjects.Count > maxPingObjects)
				maxPingObjects = pingObjects.Count;

			return retVal;
		}

		private void ReusePingObject(Ping objPing) {
			lock (pingPoolLock)
				pingPool.Enqueue(objPing);
		}

		private void ClearPingPool() {
			TryCatch(delegate {
				lock (pingPoolLock)
					pingPool.Clear();
			});
		}

		/// <summary>
		/// PingAll ends with this call, so every run builds its Ping objects again.
		/// </summary>
		public void Dispose() {
			ClearPingPool();
			foreach (Ping objPing in pingObjects)
			{
				try { objPing.Dispose(); }
				catch (Exception ex) { TraceUtil.LogError(ex); }
			}
			pingObjects.Clear();
		}

		/// <summary>
		/// One run: reads printers, sends pings 5 ms apart, waits 15 seconds for replies, then
		/// logs, saves (when enabled) and disposes the ping objects.
		/// </summary>
		public void PingAll() {
			TryCatch(delegate {
				dtLastStarted = DateTime.Now;

				ReadAddresses();

				foreach (Printer p in printers)
				{
					SetRequest(p.ipaddress, DateTime.Now);
					Ping(p.ipaddress);
					// Sends are spaced 5 ms apart, so 200 printers take about a second to send.
					Thread.Sleep(5);
				}

				// This wait is longer than the 12000 ms ping timeout set in Ping.
				Thread.Sleep(15000);
				LogResponses();
				if (IsEnabled)   // the replies' table (VVI) is there only with the VLI tables
					SaveToDb();
				Dispose();
			});
		}

		/// <summary>
		/// Replaces printers on every call. Only printers with RS_ID 0 or null, Type 0 and Status 0
		/// are read, ordered by address.
		/// </summary>
		private void ReadAddresses() {
			printers = new List<Printer>();

			if (string.IsNullOrEmpty(models)) return;

			using(var dbi = EditionOption.NewPsvDatabase()) {

				dbi.DotSql.Select
					.Fld("Address")
					.CM.Fld("Protocol")
					.CM.Fld("Model")
					.CM.Fld("P_ID")
				.From.Tbl("Printer")
				.Where.LP.Fld("RS_ID").EQ.Int(0).Or.Fld("RS_ID").Is.Null.RP
					.And.Fld("Type").EQ.Int(0)
					.And.Fld("Status").EQ.Int(0)
				.OrderBy.Fld("Address")
				.GetReader();

				while (dbi.Read()) {
					string model = dbi.ReadStrE("Model");
					if (models == "*" || models.IndexOf(model, StringComparison.InvariantCultureIgnoreCase) >= 0) {
						Printer p = new Printer();
						p.id = dbi.ReadInt0("P_ID");
						p.model = model;
						// The filter above saw the full stored model. Only the kept name is cut at
						// the first ';', so "C710;x" becomes "C710".
						int pos = p.model.IndexOf(';');
						if (pos > 0)
							p.model = p.model.Substring(0, pos);
						p.address = dbi.ReadStrE("Address");
						p.protocol = dbi.ReadStrE("Protocol");
						// IP addresses are used as stored and DNS names are resolved. Any other
						// protocol, or a lookup that yields nothing, drops the printer.
						p.ipaddress = p.protocol == "IP" ? p.address : (p.protocol == "DNS" ? Engine.DNS2IPaddress(p.address) : null);
						if (!string.IsNullOrEmpty(p.ipaddress))
							printers.Add(p);
					}
				}
			}
		}

		public void Ping(string address) {

			// Sends asynchronously and returns at once; the result arrives in
			// PingCompletedCallback. The event is passed as the user token and is not waited on
			// here.
			TryCatch(delegate {
				Ping pingObj = GetPingObject();

				AutoResetEvent waiter = new AutoResetEvent(false);

				string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"; // 32
				byte[] buffer = Encoding.ASCII.GetBytes(data);
				int timeout = 12000;

				// Sets TTL 64 with the don't-fragment flag on.
				PingOptions options = new PingOptions(64, true);

				pingObj.SendAsync(address, timeout, buffer, options, waiter);
			});
		}

		/// <summary>
		/// Only a successful reply updates the data. Cancelled, failed and unsuccessful pings still
		/// put their Ping back into the pool.
		/// </summary>
		public  void PingCompletedCallback(object sender, PingCompletedEventArgs e) {

			TryCatch(delegate {
				if (!e.Cancelled && e.Error == null) {
					PingReply reply = e.Reply;

					if (reply.Status == IPStatus.Success) {
						SetResponse(reply.Address.ToString(), DateTime.Now);
					}
				}

				ReusePingObject((Ping)sender);
			});
		}

		public void LogResponses() {
			// Nothing is built when instance logging is off, and printers without a dictionary
			// entry are not listed.
			if (!TraceUtil.InstanceLogEnabled)
				return;

			StringBuilder sb = new StringBuilder();
			sb.AppendLine(" --- Ping Responces --- ");
			lock (this)
			{
				foreach (Printer p in printers)
				{
					if (dIpAddress2PingData.ContainsKey(p.ipaddress))
					{
						PingData pingData = dIpAddress2PingData[p.ipaddress];
						sb.AppendLine(string.Format("{0} : {1} : {2} : {3} : {4}", p.address, p.ipaddress, p.model, pingData.dtLastResponse, pingData.dtFirstRequestWithoutResponse));
					}
				}
			}

			TraceUtil.InstanceLogTrace(sb.ToString());
		}

		/// <summary>
		/// Saves one value per printer. It saves 1 with the last response time if a reply came less
		/// than the tolerance ago; otherwise it saves 0 with the first unanswered request time, or
		/// now if that time is unset. For example, with a tolerance of 5 and a last reply 3 min
		/// ago, it saves 1.
		/// </summary>
		public void SaveToDb() {
			TraceUtil.InstanceLogTrace("Saving Pinging to Database");
			TryCatch(delegate {
				DateTime now = DateTime.Now;
				lock (this)
				{
					using (PsvDatabase dbi = EditionOption.NewPsvDatabase()) {
						foreach (Printer p in printers)
						{
							if (dIpAddress2PingData.ContainsKey(p.ipaddress))
							{
								PingData pingData = dIpAddress2PingData[p.ipaddress];
								bool restartNotResponding = pingData.dtLastResponse.HasValue ? (now.Subtract(pingData.dtLastResponse.Value).TotalMinutes >= notRespondingToleranceMinutes) : true;
								int restarted = restartNotResponding ? 0 : 1;
								DateTime vvi = (restartNotResponding ? pingData.dtFirstRequestWithoutResponse : pingData.dtLastResponse) ?? now;
								Vdata.SaveVVI(dbi, p.id, (int)DDK.CMD_4678_ss_and_SetupReg_valid_plane_n_exist, restarted, vvi);
							}
						}
					}
				}
			});
		}

		public string ResponsesHtmlTable() {

			// The printers list is only set by a run, so nothing is read before the first PingAll.
			if (!dtLastStarted.HasValue) return $"Not run yet.";

			DateTime now = DateTime.Now;

			string colorNotResponding = "#FFCCCC";
			int iTotal = 0;
			int iNotResponding = 0;
			StringBuilder sb = new StringBuilder("<table bgcolor=silver border=0 cellspacing=1><tr bgcolor=#f0f0f0><th>Address</th><th>IP Address</th><th>Model</th><th>No Response Since</th><th>Last Response</th></tr>");
			lock (this)
			{
				foreach (Printer p in printers)
				{
					if (!dIpAddress2PingData.ContainsKey(p.ipaddress))
					{
						sb.AppendLine("<li>" + p.address + " missing?");
						continue;
					}
					PingData pingData = dIpAddress2PingData[p.ipaddress];

					++iTotal;
					// Here silence must exceed the tolerance, whereas SaveToDb counts exactly the
					// tolerance as not responding.
					bool restartNotResponding = pingData.dtLastResponse.HasValue ? (now.Subtract(pingData.dtLastResponse.Value).TotalMinutes > notRespondingToleranceMinutes) : true;
					if (restartNotResponding) ++iNotResponding;
					sb.AppendLine(string.Format("<tr bgcolor='{5}'><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>",
						p.address, p.ipaddress, p.model, pingData.dtFirstRequestWithoutResponse, pingData.dtLastResponse, restartNotResponding ? colorNotResponding : "white"));
				}
			}
			sb.AppendLine("</table>");
			sb.AppendLine();

			return "Total Addresses: " + iTotal + " Not Responding: " + iNotResponding + "<br>"
				+ "Not Responding Tolerance: " + notRespondingToleranceMinutes + " minutes<br>"
				+ "Time Now: " + now + "<br>"
				+ "Last Started: " + dtLastStarted + "<br>"
				+ "Max Ping Objects: " + maxPingObjects + "<br>"
				+ "Models: " + models + "<br>"
				+ (lastError != null ? "Last Error: " + lastError + "<br>" : "")
				+ sb.ToString();
		}
	}
}
