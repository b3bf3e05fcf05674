/*
 * Holds one directory user record and looks it up from up to three sources in turn: entries in the
 * local configuration XML, a database table, and, for lookups by username only, an HTTP endpoint
 * on the configured server. The nested Xml, Http and Db classes each build DirUserInfo objects
 * from their own format and tag most of them with the Source they came from, while the static
 * lookup methods decide the order of fallback. Db also owns the table schema and the
 * insert-or-update logic for storing records.
 */
using System;
using System.Collections.Generic;

using PSVCore.PSVAgent;

using PSVCore.Web;

using System.Xml;

namespace PSVCore.Printing
{
    public class DirUserInfo
    {
        public const string TableName= "DirUserInfo";
        public string UserName;
        public string Name;
        public string UserGroups;
        public string Email;
        public string AccountId;
        public string PrintId;
        public string CardId;
        public Nullable<DateTime> Created;
        public Nullable<DateTime> LastUpdated;
        /// <summary>
        /// Records built from XML keep Unknown, and the Db code writes it as the integer -1.
        /// </summary>
        public Statuses Status= Statuses.Unknown;
        /// <summary>
        /// Http.GetFromServer does not set this, so its records carry the enum default, Code.
        /// </summary>
        public Sources Source;

        public enum Statuses
        { 
            Unknown = -1, 
            Active = 0, 
            Inactive = 1
        };

        public enum Sources { Code, XML, DB, HTTP }

        /// <summary>
        /// Tries the XML configuration first, then the database, and asks the server only when both
        /// miss and a server URL is set; the first non-null result wins. The HTTP call throws if
        /// the server returns nothing, and that exception reaches the caller.
        /// </summary>
        public static DirUserInfo GetByUsername(string username)
        {
            var dui = DirUserInfo.Xml.GetByUsername(username);
            if (dui == null)
            {
                dui = Db.Select("UserName", username);
            }
            if (dui == null && Http.Configured)
            {
                dui = Http.GetByUsername(username);
            }
            return dui;
        }

        /// <summary>
        /// Finds a user by the identifier the device supplies, choosing the attribute through
        /// AuthDevice.IdAtttribute; a card reader swipe, for example, searches cardId. Unlike
        /// GetByUsername it never queries the server, only XML and then the database.
        /// </summary>
        public static DirUserInfo Get(AuthDevice.DeviceType type, string id)
        {
            var sField = AuthDevice.IdAtttribute(type);

            DirUserInfo dui = DirUserInfo.Xml.GetDirUser(sField, id);

            if (dui == null)
            {
                dui = Db.Select(sField, id);
            }
            return dui;
        }

        public class Xml
        {
            public static DirUserInfo GetByUsername(string username)
            {
                // The UserName on the result is the argument as given, not the element's own
                // attribute value.
                var  elm = SpConfigXml.GetElementIgnoreCase("DirUser", "username", username);
                
                return elm == null ? null: new DirUserInfo{ UserName= username, Source= Sources.XML,
                        PrintId= elm.GetAttribute("printId"), 
                        AccountId= elm.GetAttribute("accountId"),
                        CardId= elm.GetAttribute("cardId")};
            }

            /// <summary>
            /// Searches DirUser elements by any attribute; Name, Email, UserGroups, Status and the
            /// dates are never filled from XML.
            /// </summary>
            public static DirUserInfo GetDirUser(string attrName, string attrValue)
            {
                XmlElement elm = SpConfigXml.GetElementIgnoreCase("DirUser", attrName, attrValue);

                return elm == null ? null : new DirUserInfo
                {
                    UserName = elm.GetAttribute("username"),
                    Source = Sources.XML,
                    PrintId = elm.GetAttribute("printId"),
                    AccountId = elm.GetAttribute("accountId"),
                    CardId = elm.GetAttribute("cardId")
                
                };
            }
        }

        public class Http
        {
            public static bool Configured
            {
                // True whenever the local agent config has a non-empty server URL; nothing is
                // contacted to check it.
                get { return ! string.IsNullOrEmpty(PSVAgentConfig.Local.ServerUrl); }
            }

            private static string AgentDataUrl
            {
                get
                {
                    var sUrl = PSVCore.PSVAgent.PSVAgentConfig.Local.ServerUrl;
                    if (string.IsNullOrEmpty(sUrl))
                        throw new ApplicationException("Server URL is not configured");
                    // Every request starts from this base, and extra query parameters are appended
                    // with "&".
                    sUrl += "/AgentData.aspx?mode=DirUserInfo";
                    return sUrl;
                }
            }

            public static DirUserInfo GetByUsername(string username)
            {
                // A null username is sent as an empty value.
                string sDirUrl = AgentDataUrl + "&username=" + Uri.EscapeDataString(username ?? "");

                XmlDocument doc = HttpRequestXml(sDirUrl);

                XmlElement elm = null;
                foreach (XmlElement node in doc.SelectNodes("//DirUser"))
                {
                    // Keeps only an element whose UserName equals the requested one exactly, in an
                    // ordinal, case-sensitive comparison, so a reply that holds only other users
                    // or different casing yields null.
                    if (node.GetAttribute("UserName") == (username ?? ""))
                    {
                        elm = node;
                        break;
                    }
                }

                // The server's attribute names differ from the fields: AccountNum fills AccountId,
                // PIN fills PrintId, CardID fills CardId and LastEdit fills LastUpdated, while
                // Created stays null.
                return elm == null? null: new DirUserInfo
                    {UserName= elm.GetAttribute("UserName"), 
                        Name = elm.GetAttribute("Name"),
                        UserGroups = elm.GetAttribute("UserGroups"),
                        Email = elm.GetAttribute("Email"),
                        AccountId = elm.GetAttribute("AccountNum"),
                        PrintId = elm.GetAttribute("PIN"),
                        CardId = elm.GetAttribute("CardID"), 
                        LastUpdated= ParseDateTime(elm.GetAttribute("LastEdit")),
                        Status = ParseStatus(elm.GetAttribute("Status")),
                        Source= Sources.HTTP
                    };
            }

            /// <summary>
            /// Sends a POST with an empty body and loads the response as XML. An empty or null
            /// response throws ApplicationException, and malformed XML throws from LoadXml.
            /// </summary>
            private static XmlDocument HttpRequestXml(string url)
            {
                var sXml = HTTPUtil.PostData(url, "text/custom", "", null, null);

                if(string.IsNullOrEmpty(sXml))
                    throw new ApplicationException("Failed getting data from Server");

                var doc = new XmlDocument();
                doc.LoadXml(sXml);
                return doc;
            }

            /// <summary>
            /// This is an iterator, so no request is made until the caller starts enumerating, and
            /// errors surface at that point. A null or empty username appends null, which
            /// concatenates as nothing, so no username filter is sent. updatedSince is passed
            /// through unparsed as the updatedsince parameter.
            /// </summary>
            public static IEnumerable<DirUserInfo> GetFromServer(string username, string updatedSince)
            {
                var url = AgentDataUrl + (string.IsNullOrEmpty(username)? null: "&username=" + Uri.EscapeDataString(username));

                if (!string.IsNullOrEmpty(updatedSince))
                    url = url + "&updatedsince=" + Uri.EscapeDataString(updatedSince);
  
                var doc = HttpRequestXml(url);

                foreach (XmlElement elm in doc.SelectNodes("//DirUser"))
                {
                    yield return new DirUserInfo
                    {
                        UserName = elm.GetAttribute("UserName"),
                        Name = elm.GetAttribute("Name"),
                        UserGroups = elm.GetAttribute("UserGroups"),
                        Email = elm.GetAttribute("Email"),
                        AccountId = elm.GetAttribute("AccountNum"),
                        PrintId = elm.GetAttribute("PIN"),
                        CardId = elm.GetAttribute("CardID"),
                        LastUpdated = ParseDateTime(elm.GetAttribute("LastEdit")),
                        Status = ParseStatus(elm.GetAttribute("Status"))
                    };
                }
            }

            /// <summary>
            /// Only "0" and "1" map to a real status; anything else, including an empty attribute,
            /// becomes Unknown.
            /// </summary>
            private static Statuses ParseStatus(string sStatus)
            {
                switch (sStatus)
                {
                    case "0":
                        return Statuses.Active;
                    case "1":
                        return Statuses.Inactive;
                    default:
                        return Statuses.Unknown;
                }
            }

            /// <summary>
            /// Empty or unparseable text yields null instead of throwing, and parsing uses the
            /// current culture's date formats.
            /// </summary>
            private static Nullable<DateTime> ParseDateTime(string sDateTime)
            {
                DateTime dResult;
                return string.IsNullOrEmpty(sDateTime) || ! DateTime.TryParse(sDateTime, out dResult) ? (Nullable<DateTime>)null
                    : new Nullable<DateTime>(dResult);
            }
        }

        public class Db
        {
            public class Schema
            {
                /// <summary>
                /// Built on first access and cached in _table; UserName is the primary key, and
                /// Save uses it as the record's identity.
                /// </summary>
                private static DbTable _table;
                public static DbTable Table
                {
                    get
                    {
                        return _table == null ? _table = new DbTable(TableName)
                        .AddField("UserName", DType.STRING, 255, false).AddField("Name", DType.STRING, 255, true)
                        .AddField("UserGroups", DType.STRING, 255, true).AddField("Email", DType.STRING, 255, true)
                        .AddField("AccountId", DType.STRING, 30, true).AddField("PrintId", DType.STRING, 30, true)
                        .AddField("CardId", DType.STRING, 30, true).AddField("Status", DType.INT, 4, false)
                        .AddField("Created", DType.DATETIME, 8, false)
                        .AddField("LastUpdated", DType.DATETIME, 8, true).AddPK("UserName") : _table;
                    }
                }

            }

            /// <summary>
            /// Builds the alternating name, value array that Insert and Update take. Status is
            /// stored as its int value, and null strings or dates are passed as null.
            /// </summary>
            private static object[] DbFldsAndVals(DirUserInfo dui)
            {
                return new List<object> {"UserName", dui.UserName, 
                                "Name", dui.Name,
                                "UserGroups", dui.UserGroups, 
                                "Email", dui.Email,
                                "AccountID", dui.AccountId,
                                "PrintID", dui.PrintId,
                                "CardID", dui.CardId,
                                "Status", (int) dui.Status,
                                "Created", dui.Created,
                                "LastUpdated", dui.LastUpdated
                            }.ToArray();
            }

            /// <summary>
            /// Opens and disposes its own database connection for a single lookup; the overload
            /// that takes a PsvDatabase reuses a connection.
            /// </summary>
            public static DirUserInfo Select(string field, object value)
            {
                using (var pdb = EditionOption.NewPsvDatabase())
                {
                    return Select(pdb, field, value);
                }
            }

            /// <summary>
            /// Reads at most one row, the first the reader returns, and returns null when there is
            /// none. LastUpdated is not read back, so records from here keep it null.
            /// </summary>
            public static DirUserInfo Select(PsvDatabase pdb, string selectName, object selectValue)
            {
                var rdr = pdb.DotSql.Select.All.From.Tbl(Schema.Table.name).Where.Fld(selectName).EQ.Val(selectValue).GetReader();
                if (pdb.Read())
                {
                    return new DirUserInfo
                    {
                        Source = Sources.DB,
                        UserName = pdb.ReadStrN("UserName"),
                        UserGroups = pdb.ReadStrN("UserGroups"),
                        Name = pdb.ReadStrN("Name"), 
                        Email = pdb.ReadStrN("Email"), 
                            AccountId = pdb.ReadStrN("AccountId"), 
                            PrintId = pdb.ReadStrN("PrintId"), 
                            CardId = pdb.ReadStrN("CardId"), 
                            Status= (Statuses)(pdb.ReadIntN("Status").Value), 
                            Created= pdb.ReadDtn("Created")
                    };
                    
                }            
                return null;
            }

            /// <summary>
            /// Upserts by UserName, with one select deciding between insert and update. An update
            /// writes every column, including Created, from this object's values.
            /// </summary>
            public static void Save(PsvDatabase pdb, DirUserInfo dui)
            {
                var dui2= Select(pdb, "UserName", dui.UserName);
                if (dui2 == null)
                    Insert(pdb, dui);
                else
                    Update(pdb, dui);
            }

            public static void Insert(PsvDatabase pdb, DirUserInfo dui)
            {
                pdb.Insert(Schema.Table.name, DbFldsAndVals(dui)).Exec(0);
            }

            public static void Update(PsvDatabase pdb, DirUserInfo dui)
            {
                pdb.Update(Schema.Table.name, DbFldsAndVals(dui)).Where.Fld("UserName").EQ.Val(dui.UserName).Exec(0);
            }


            /// <summary>
            /// Sets the card id and the active flag for a user. If no record exists, it creates a
            /// minimal one with only UserName, CardId, Status and both timestamps. Otherwise it
            /// reloads the row and writes it back whole, so the other read columns keep their
            /// stored values.
            /// </summary>
            public static void SaveCardIdAndStatus(PsvDatabase pdb, string username, string cardID, bool isInactive)
            {
                var dui = Select(pdb, "UserName", username);
                var status = isInactive? Statuses.Inactive: Statuses.Active;

                if (dui == null)
                {
                    Insert(pdb, new DirUserInfo { 
                       Source = Sources.Code,
                       UserName = username,
                        CardId = cardID, 
                        Status= status,
                        Created = DateTime.Now, 
                        LastUpdated = DateTime.Now
                    });
                }
                else
                {
                    dui.CardId = cardID;
                    dui.Status = status;
                    dui.LastUpdated =DateTime.Now;
                    Update(pdb, dui);
                }
            }   
        }    
    }
}
