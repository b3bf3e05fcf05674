/*
 * Copies status codes and variable keys from a data dictionary into the StatusCode and VarKey
 * tables of a PSV database, and reports progress as HTML fragments through an event. Synchronize
 * is the entry point. It does nothing in read-only mode or when the stored DDVersion already
 * equals the given version. Otherwise it records the new version, then runs StatusCodes and after
 * that VarKeys. Each of those two methods loads its whole table into a dictionary, walks the
 * dictionary entries, inserts rows that are missing and updates rows whose compared fields differ.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using OBTAVEL.DataDict;
using PSVCore;

namespace OBTAVEL.Common
{
    public class DD2DB
    {
        /// <summary>
        /// Language index passed to GetStringName and GetString1 to pick the text used for status
        /// code descriptions and VarKey names.
        /// </summary>
        public int iLang = 11;

        public delegate void wDelegate(string sMsg);
        /// <summary>
        /// Subscriber list behind wEvent; when it is null, progress messages are dropped.
        /// </summary>
        wDelegate fd;
        /// <summary>
        /// Both accessors are Synchronized, so adding and removing handlers on one instance are
        /// serialized on that instance's lock.
        /// </summary>
        public event wDelegate wEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { fd += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { fd -= value; }
        }

        /// <summary>
        /// Sends one progress message to the subscribers. Callers pass HTML fragments such as
        /// "&lt;p&gt;", "&lt;br&gt;" and "&lt;li&gt;" items, so a subscriber can append them to a
        /// page.
        /// </summary>
        private void w(string s) { if(fd != null) { fd(s); } }

        /// <summary>
        /// Keep PSV's database synchronized with our ever-growing data dictionary
        /// </summary>
        /// <param name="dd"></param>
        /// <param name="psvVersion"></param>
        /// <param name="pdb"></param>
        public void Synchronize(DataDictReader dd, string psvVersion, PSVDB pdb)
        {
            // In read-only mode neither the version check nor any table is touched.
            if (PsvConfig.ReadOnlyMode ) { return; }

            // See if we've updated the data dictionary
            pdb.db.GetReader("select [Value] from [PSVsystem] where [Name]='DDVersion'");
            // The method returns early only when a DDVersion row exists and matches. With no row,
            // it falls through and synchronizes.
            if (pdb.db.Read())
            {
                string ver = pdb.db.ReadStrE("Value");
                if (ver == psvVersion) { return; }
            }

            // We didn't get to return above, so data dictionary's version is out of date.  We'll now update and
            // proceed to also synchronize.
            
            // Save the data dictionary version in the PSV database.
            try
            {
                PsvDatabase.SqlParams spUpdate = new PsvDatabase.SqlParams("PSVsystem");
                spUpdate.WhereEq("name", "DDVersion", DType.strType);
                spUpdate.SetEq("Value", psvVersion, DType.strType);
                // Update first, then insert when zero rows changed, so the DDVersion row is
                // created on the first run and reused afterwards. The version is saved before the
                // tables are synchronized. A failure here is only logged, and the table sync still
                // runs.
                int sv = pdb.db.ExecSqlUpdateParams(spUpdate);
                if (0 == sv)
                {
                    PsvDatabase.SqlParams spInsert = new PsvDatabase.SqlParams("PSVSystem");
                    spInsert.SetEq("name", "DDVersion", DType.strType);
                    spInsert.SetEq("Value", psvVersion, DType.strType);
                    pdb.db.ExecSqlInsertParams(spInsert);
                }
            }
            catch (Exception e)
            {
                Engine.LogError(e);
            }
            
            // StatusCodes and VarKeys each start a new query on the same pdb.db reader, so they
            // run one after the other.
            StatusCodes(dd, pdb);
            VarKeys(dd, pdb);
        }

        /// <summary>
        /// In-memory copy of one StatusCode row, used to compare the stored values with the
        /// dictionary.
        /// </summary>
        public class StatusCode
        {
            [XmlAttribute]
            public string Code;
            [XmlAttribute]
            public string Description;
            [XmlAttribute]
            public int DefaultSeverity;
            [XmlAttribute]
            public int Severity;
            [XmlAttribute]
            public int Key;
        }

        public void StatusCodes(DataDictReader dd, PSVDB pdb)
        {
            w("<p>--- Status Codes ---");

            // Keyed by Code. If two rows share a code, the later row read wins.
            Dictionary<string, StatusCode> psvCodes = new Dictionary<string, StatusCode>();

            // Index the PSV StatusCodes
            pdb.db.GetReader("select * from [StatusCode]");
            while (pdb.db.Read())
            {
                StatusCode sc = new StatusCode();
                sc.Code = pdb.db.ReadStrE("Code");
                sc.Description = pdb.db.ReadStrE("Description");
                sc.Severity = pdb.db.ReadInt0("Severity");
                sc.DefaultSeverity = pdb.db.ReadInt0("DefaultSeverity");
                sc.Key = pdb.db.ReadInt0("Key");

                psvCodes[sc.Code] = sc;
            }


            // Parse the data dictionary
            KeyElement ke = dd.GetKey(Engine.KEY_PJLSTATUS);

            // Each subkey of the PJL status key is one status code. String 1 holds its severity,
            // string 3 its code and string iLang its description.
            foreach (KeyElement k in ke.alSubkeys)
            {
                string sCode = dd.GetStringName(k.iKey, 1);
                int iSev;
                if (!int.TryParse(sCode, out iSev)) { continue; } // Don't write these to the database as they don't really appear in the UI (they are commented out in the dictionary)

                string code = dd.GetStringName(k.iKey, 3);
                string description = dd.GetStringName(k.iKey, iLang);


                if (psvCodes.ContainsKey(code))
                {
                    StatusCode sc = psvCodes[code];
                    // Severity is neither compared nor written on update, so a severity already
                    // stored is kept. Only DefaultSeverity follows the dictionary.
                    if (sc.Description != description || sc.DefaultSeverity != iSev || sc.Key != k.iKey)
                    {
                        PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("StatusCode");
                        sp.WhereEq("Code", code, DType.strType);
                        sp.SetEq("Description", description, DType.strType);
                        sp.SetEq("DefaultSeverity", iSev, DType.intType);
                        sp.SetEq("Key", k.iKey, DType.intType); // Store the data dictionary element number to tie these things together

                        // Exactly one affected row counts as success. Any other count is reported
                        // as an error for that code.
                        if (1 != pdb.db.ExecSqlUpdateParams(sp))
                        {
                            w("<br>Error saving: " + code);
                        }
                        else
                        {
                            w("<br>Saved: " + code);
                        }
                    }
                }
                else
                {
                    PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("StatusCode");
                    sp.SetEq("Code", code, DType.strType);
                    // A new code starts with Severity equal to its DefaultSeverity. For example, a
                    // dictionary severity string of "2" stores 2 in both columns.
                    sp.SetEq("Severity", iSev, DType.intType);
                    sp.SetEq("Description", description, DType.strType);
                    sp.SetEq("DefaultSeverity", iSev, DType.intType);
                    sp.SetEq("Key", k.iKey, DType.intType); // Store the data dictionary element number to tie these things together

                    // Only the insert is wrapped, so an insert exception is logged and the loop
                    // moves on to the next code.
                    try
                    {
                        if (1 != pdb.db.ExecSqlInsertParams(sp))
                        {
                            w("<br>Error saving: " + code);
                        }
                        else
                        {
                            w("<br>Saved: " + code);
                        }
                    }
                    catch (Exception e)
                    {
                        Engine.LogError(e);
                    }
                }
            }
        }

        /// <summary>
        /// In-memory copy of one VarKey row, compared field by field with the dictionary entry.
        /// </summary>
        public class VarKey
        {
            public int Key;
            public string Name;
            public string Desc;
            public int EqToKey; // reports with an equivilent VarKey (These are supply life / page counts that are the same for different types of things like different types of copy paths)
        }


        public void VarKeys(DataDictReader dd, PSVDB pdb)
        {
            w("<p>--- VarKey ---");

            // Keyed by the numeric Key column, so a dictionary entry matches a stored row by its
            // iKey.
            Dictionary<int, VarKey> psvCodes = new Dictionary<int, VarKey>();

            // Index the PSV VarKeys
            pdb.db.GetReader("select * from [VarKey]");
            while (pdb.db.Read())
            {
                VarKey vk = new VarKey();
                vk.Key = pdb.db.ReadInt0("Key");
                vk.Name = pdb.db.ReadStrE("Name");
                vk.Desc = pdb.db.ReadStrE("Description");
                vk.EqToKey = pdb.db.ReadInt0("EqToKey");

                psvCodes[vk.Key] = vk;
            }

            // Name and Description are cut to 255 characters before they are written.
            int lenMaxName = 255;
            int lenMaxDesc = 255;


            // Parse the data dictionary
            foreach (KeyElement ke in dd.listVarKeys)
            {
                // Name and description come from the iLang string of the key. When the name is
                // null or whitespace, the key element's own Desc is used instead.
                StringElement se = dd.GetString1(ke.iKey, iLang);
                string name = se.Name;
                string desc = se.Desc;

                if (name == null || name.Trim() == "") { name = ke.Desc; }

                // Zero means the key has no equivalent VarKey.
                int EqToKey = 0;
                if (ke.keEqToVar != null) { EqToKey = ke.keEqToVar.iKey; }

                // Every dictionary key is listed in the progress output, whether or not it changes
                // the table.
                w("<li>" + ke.iKey + " : " + name + " : " + desc + " : " + EqToKey);

                // The try covers both the insert and the update. An exception is reported through
                // w with its message, and the loop continues with the next key.
                try
                {
                    if (!psvCodes.ContainsKey(ke.iKey))
                    {
                        PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("VarKey");

                        sp.SetEq("Key", ke.iKey, DType.intType);

                        // For example, a 300-character name is stored as its first 255 characters.
                        if (name.Length > lenMaxName) { name = name.Substring(0, lenMaxName); }
                        sp.SetEq("Name", name, DType.strType);
                        if (desc.Length > lenMaxDesc) { desc = desc.Substring(0, lenMaxDesc); }
                        sp.SetEq("Description", desc, DType.strType);
                        sp.SetEq("EqToKey", EqToKey, DType.intType); // Link between existing counters and new

                        if (1 != pdb.db.ExecSqlInsertParams(sp))
                        {
                            w("<br>Error inserting: " + ke.iKey);
                        }
                        else
                        {
                            w("<br>Saved: " + ke.iKey);
                        }
                    }
                    else
                    {
                        VarKey sc = psvCodes[ke.iKey];
                        // An update is written only when the name, description or EqToKey differs
                        // from the stored row. A matching key with identical values produces no
                        // database call.
                        if (sc.Name != name || sc.Desc != desc || sc.EqToKey != EqToKey)
                        {
                            PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("VarKey");
                            sp.WhereEq("Key", ke.iKey, DType.intType);
                            if (name.Length > lenMaxName) { name = name.Substring(0, lenMaxName); }
                            sp.SetEq("Name", name, DType.strType);
                            if (desc.Length > lenMaxDesc) { desc = desc.Substring(0, lenMaxDesc); }
                            sp.SetEq("Description", desc, DType.strType);
                            sp.SetEq("EqToKey", EqToKey, DType.intType); // Link between existing counters and new

                            // As with inserts, exactly one affected row counts as success for the
                            // update.
                            if (1 != pdb.db.ExecSqlUpdateParams(sp))
                            {
                                w("<br>Error updating: " + ke.iKey);
                            }
                            else
                            {
                                w("<br>Saved: " + ke.iKey);
                            }
                        }
                    }
                }
                catch (Exception e) { w("<br>DB Error: " + e.Message); }
            }
        }



    }
}
