/*
 * Records PsvDatabase objects while tracing is on, with when and from which call stack each one
 * was created and its connection last opened. Setting Enabled subscribes or unsubscribes four
 * static handlers on PsvDatabase's static events, and either change drops both maps.
 * DatabaseTraces is keyed by database Id: an entry is added on creation or on the first open and
 * removed on disposal. OpenDatabaseTraces is a cache built lazily from DatabaseTraces by
 * connection state, and every open or close clears it. All shared static state is changed under
 * _TraceLock.
 */
global using ObtavelDatabaseTrace = PSVCore.PsvDatabaseTrace;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace PSVCore
{
	public sealed class PsvDatabaseTrace
	{

		private static bool _Enabled = false;
		private PsvDatabase _Db;
		private StackFrame[] _CreatedStackTrace = null;
		private StackFrame[] _OpenedStackTrace = null;
		private DateTime _Created;
		private DateTime _Opened;

		private static Type[] _StackTraceFilterTypes = null;
		private static Dictionary<String, PsvDatabaseTrace> _DatabaseTraces = null;
		private static Dictionary<String, PsvDatabaseTrace> _OpenDatabaseTraces = null;
		private static object _TraceLock = new object();

		public PsvDatabaseTrace(PsvDatabase db)
		{
			_Db = db;
		}

		public PsvDatabase Db
		{
			get { return _Db; }
		}

		public StackFrame[] CreatedStackTrace
		{
			get { return _CreatedStackTrace; }
		}

		public StackFrame[] OpenedStackTrace
		{
			get { return _OpenedStackTrace; }
		}

		public DateTime Created
		{
			get { return _Created; }
		}

		public DateTime Opened
		{
			get { return _Opened; }
		}

		public static Boolean Enabled
		{
			get
			{
				return _Enabled;
			}
			set
			{
				lock (_TraceLock)
				{
					if (_Enabled != value)
					{
						// Removing a handler with a new delegate still works, because delegates
						// compare equal when their target and method are the same.
						if (!_Enabled)
						{
							PsvDatabase.DatabaseObjectCreated += new EventHandler(OnDatabaseObjectCreated);
							PsvDatabase.DatabaseObjectDisposed += new EventHandler(OnDatabaseObjectDisposed);
							PsvDatabase.DatabaseConnectionOpened += new EventHandler(OnDatabaseConnectionOpened);
							PsvDatabase.DatabaseConnectionClosed += new EventHandler(OnDatabaseConnectionClosed);
						}
						else
						{
							PsvDatabase.DatabaseObjectCreated -= new EventHandler(OnDatabaseObjectCreated);
							PsvDatabase.DatabaseObjectDisposed -= new EventHandler(OnDatabaseObjectDisposed);
							PsvDatabase.DatabaseConnectionOpened -= new EventHandler(OnDatabaseConnectionOpened);
							PsvDatabase.DatabaseConnectionClosed -= new EventHandler(OnDatabaseConnectionClosed);
						}
						// Dropping both maps discards traces from the previous enabled period.
						// They are recreated empty on the next access.
						_DatabaseTraces = null;
						_OpenDatabaseTraces = null;
						_Enabled = value;
					}
				}
			}
		}

		public static Dictionary<String, PsvDatabaseTrace> DatabaseTraces
		{
			get
			{
				Dictionary<String, PsvDatabaseTrace> result;
				lock (_TraceLock)
				{
					if (_DatabaseTraces == null)
					{
						_DatabaseTraces = new Dictionary<String, PsvDatabaseTrace>();
					}
					result = _DatabaseTraces;
				}
				return result;
			}
		}

		/// <summary>
		/// The map is rebuilt only when it is null. If two of three tracked objects have an Open
		/// connection at rebuild time, it holds just those two until the next open or close clears
		/// it.
		/// </summary>
		public static Dictionary<String, PsvDatabaseTrace> OpenDatabaseTraces
		{
			get
			{
				Dictionary<String, PsvDatabaseTrace> result;
				lock (_TraceLock)
				{
					if (_OpenDatabaseTraces == null)
					{
						_OpenDatabaseTraces = new Dictionary<String, PsvDatabaseTrace>();
						if (_DatabaseTraces != null)
						{
							foreach (KeyValuePair<String, PsvDatabaseTrace> trace in _DatabaseTraces)
							{
								if (trace.Value.Db.Connection != null && trace.Value.Db.Connection.State == ConnectionState.Open)
								{
									_OpenDatabaseTraces.Add(trace.Value.Db.Id, trace.Value);
								}
							}
						}
					}
					result = _OpenDatabaseTraces;
				}
				return result;
			}
		}

        private static Type[] StackTraceFilterTypes {
            get {
                if ((_StackTraceFilterTypes == null)){
                    _StackTraceFilterTypes = new Type[] { typeof(PsvDatabase),
                    typeof(EditionOption),
                    typeof(DotSqlBuilder) };
                }
                return _StackTraceFilterTypes;
            } 
        }

		private static void OnDatabaseObjectCreated(object sender, EventArgs e)
		{
			PsvDatabase db;
			lock (_TraceLock)
			{
				db = (PsvDatabase)sender;
				if (!DatabaseTraces.ContainsKey(db.Id))
				{
					// StackTrace(2, true) skips the two innermost frames and captures file and
					// line information. The filter types are passed to GetFrames. Only the first
					// creation per Id is recorded, and duplicate Ids are ignored.
					DatabaseTraces.Add(db.Id, new PsvDatabaseTrace(db) { _CreatedStackTrace = new StackTrace(2, true).GetFrames
						(StackTraceFilterTypes, true), _Created = DateTime.Now });
				}
			}
		}

		private static void OnDatabaseObjectDisposed(object sender, EventArgs e)
		{
			PsvDatabase db;
			lock (_TraceLock)
			{
				db = (PsvDatabase)sender;
				if (DatabaseTraces.ContainsKey(db.Id))
				{
					DatabaseTraces.Remove(db.Id);
				}
			}
		}

		private static void OnDatabaseConnectionOpened(object sender, EventArgs e)
		{
			PsvDatabase db;
			lock (_TraceLock)
			{
				db = (PsvDatabase)sender;
				// Just in case we're opening a connection on an object created prior to enabling traces...
				if (!DatabaseTraces.ContainsKey(db.Id))
				{
					DatabaseTraces.Add(db.Id, new PsvDatabaseTrace(db) { _Opened = DateTime.Now, _OpenedStackTrace = new StackTrace
						(2, true).GetFrames(StackTraceFilterTypes, true) });
				}
				else
				{
					// Opening a tracked object again overwrites its open time and stack, so only
					// the latest open is kept.
					PsvDatabaseTrace trace = DatabaseTraces[db.Id];
					trace._Opened = DateTime.Now;
					trace._OpenedStackTrace = new StackTrace(2, true).GetFrames(StackTraceFilterTypes, true);
				}
				// Clearing the cache makes the next read of OpenDatabaseTraces recheck every
				// connection's state.
				_OpenDatabaseTraces = null;
			}
		}

		private static void OnDatabaseConnectionClosed(object sender, EventArgs e)
		{
			lock (_TraceLock)
			{
				// A close only clears the cache; the trace itself stays until the object is
				// disposed.
				_OpenDatabaseTraces = null;
			}
		}

	}
}   
