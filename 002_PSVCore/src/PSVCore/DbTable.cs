/*
 * Models a database schema in memory. A DbTable holds its columns as DbField entries keyed by
 * name, and its indexes as DbIndex entries keyed by their comma-joined column list, with both
 * looked up without regard to case. The Add methods return the table so definitions can be
 * chained. The Try, Get and Contains methods supply the lookups that DbSchemaUpdator's comparisons
 * rely on.
 */
using System;
using System.Collections.Generic;

namespace PSVCore
{
    public class DbTable
    {
        private string				sName;
        /// <summary>
        /// Both maps compare keys ignoring case, so "Id" and "ID" refer to the same field or index.
        /// </summary>
        private Dictionary<string, DbField> dFields=new Dictionary<string, DbField>(StringComparer.InvariantCultureIgnoreCase);
        private Dictionary<string, DbIndex> dIndexes=new Dictionary<string, DbIndex>(StringComparer.InvariantCultureIgnoreCase);

        public DbTable(string name)
        {
            sName = name;
        }

        public string name
        {
            get{return sName;}
        }

        /// <summary>
        /// A live view over the dictionary's values. Its enumeration order is the dictionary's and
        /// is not guaranteed to match insertion order.
        /// </summary>
        public Dictionary<string, DbField>.ValueCollection Fields {
            get{return dFields.Values;}
        }

        public bool ContainsField(string name)
        {
            return dFields.ContainsKey(name);
        }

        public DbTable Add(DbField dbf)
        {
            // A field with the same name as an existing one replaces it.
            dFields[dbf.name.ToUpper(System.Globalization.CultureInfo.InvariantCulture)] = dbf;
            return this;
        }

        public DbTable AddField(string name, DType type, int maxLen = 0, bool Nullable = false)
        {
            DbField dbf;
            return AddField(name, type, maxLen, Nullable, out dbf);
        }

        /// <summary>
        /// Returns the new field through dbf, so the caller keeps a handle to it while still
        /// chaining.
        /// </summary>
        public DbTable AddField(string name, DType type, int maxLen, bool nullable, out DbField dbf)
        {
            dbf = new DbField();
            dbf.name = name;
            dbf.type = type;
            dbf.maxLen = maxLen;
            dbf.nullable = nullable;
            Add(dbf);
            
            return this;
        }

        /// <summary>
        /// A second index over the same columns does not replace the first. It only marks the
        /// stored one as a primary key when the new one is one, so the first entry keeps its name and unique flag.
        /// </summary>
        public DbTable AddIndex(DbIndex dbi)
        {
            if (dIndexes.ContainsKey(dbi.IndexKey))
            {
                dIndexes[dbi.IndexKey].bPrimaryKey |= dbi.bPrimaryKey;
            }
            else
            {
                dIndexes[dbi.IndexKey] = dbi;
            }
            return this;
        }

        public DbTable AddIndex(string sName, bool bPrimaryKey, bool bUnique, string indexFieldName)
        {
            return AddIndex(sName, bPrimaryKey, bUnique,
                new List<string>(new string[] { indexFieldName }));
        }

        public DbTable AddIndex(string sName, bool bPrimaryKey, bool bUnique, List<string> lFieldNames)
        {
            DbIndex di=new DbIndex();
            di.sName=sName;
            di.bPrimaryKey=bPrimaryKey;
            di.bUnique=bUnique;
            di.lFieldNames = lFieldNames;

            // Unlike AddIndex(DbIndex), this overwrites any index over the same columns, including
            // its name and flags.
            dIndexes[di.IndexKey] = di;
            return this;
        }

        public DbTable AddIndex(string sFieldName, bool bPrimaryKey, bool bUnique)
        {
            DbIndex di=new DbIndex();
            // The index is named after the field itself.
            di.sName=sFieldName;
            di.bPrimaryKey=bPrimaryKey;
            di.bUnique=bUnique;
            di.lFieldNames = new List<string>(new string[] { sFieldName });

            dIndexes[di.IndexKey] = di;
            return this;
        }

        public DbTable AddIndex(string sFieldName, bool bUnique)
        {
            AddIndex(sFieldName, false, bUnique);
            return this;
        }

        public DbTable AddIndex(DbField dbf, bool bUnique)
        {
            return AddIndex(dbf.name, bUnique);
        }

        public DbTable AddIndex(string sName, bool bUnique, List<string> lFieldNames)
        {
            AddIndex(sName, false, bUnique, lFieldNames);
            return this;
        }

        public DbTable AddPK(string sFieldName)
        {
            // A single-column primary key is also marked unique.
            AddIndex(sFieldName, true, true);
            return this;
        }

        public DbTable AddPK(DbField dbf)
        {
            return AddPK(dbf.name);
        }

        public DbTable AddPK(List<string> lFieldNames)
        {
            // Every multi-column primary key is named "PK".
            AddIndex("PK", true, true, lFieldNames);
            return this;
        }

        /// <summary>
        /// Returns null when the field is missing.
        /// </summary>
        public DbField GetField(string name)
        {
            string name0 = name.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            if (!dFields.ContainsKey(name0))
                return null;

            return dFields[name0];
        }

        //If we try to use Contains() and get_Item to determine 
        //whether the key exists and what its corresponding value is,
        //we'd have to perform two searches. Therefore TryGetValue()
        //provides a more efficient way to retrieve values.
        public bool TryGetField(string name, out DbField dbf) 
        {
            string name0 = name.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            return dFields.TryGetValue(name0, out dbf);
        }

        public Dictionary<string, DbIndex>.ValueCollection Indexes
        {
            get { return dIndexes.Values; }
        }

        /// <summary>
        /// Keys are column lists joined by commas, so an index on A,B does not match one on B,A.
        /// </summary>
        public bool ContainsIndex(string sIndexKey)
        {
            return dIndexes.ContainsKey(sIndexKey);
        }

        public DbIndex GetIndex(string sIndexKey)
        {
            if (!dIndexes.ContainsKey(sIndexKey))
                return null;
            return dIndexes[sIndexKey];
        }

        public bool TryGetIndex(string sIndexKey, out DbIndex dbi)
        {
            return dIndexes.TryGetValue(sIndexKey, out dbi);
        }
    }

    public class DbField
    {
        public string name;
        public DType type;
        public int maxLen;
        public bool nullable;

        public DbField()
        {
        }

        public DbField(string name, DType type, int maxLen,bool nullable = false)
        {
            this.name=name;
            this.type=type;
            this.maxLen=maxLen;
            this.nullable=nullable;
        }

        public override string ToString()
        {
            return name;
        }
        
        public override  int GetHashCode()
        {
            return name.GetHashCode();
        }

        /// <summary>
        /// Equality and hashing use the exact name, so unlike the table's lookups, "Id" and "ID"
        /// count as different fields here.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj is DbField)
            {
                DbField field = (DbField)obj;
                return (this.name == field.name);
            }
            else
                return false;
        }
    }

    public class DbIndex
    {
        public string sName;
        public bool bPrimaryKey;
        public bool bUnique;
        private string sIndexKey;
        public List<string> lFieldNames = new List<string>();

        /// <summary>
        /// Computed once from lFieldNames and then cached, so ["Id","Date"] gives "Id,Date".
        /// Changes to lFieldNames after the first read are not reflected, and an empty list leaves
        /// the key null.
        /// </summary>
        public string IndexKey
        {
            get
            {
                if (sIndexKey == null)
                {
                    foreach (string s in lFieldNames)
                    {
                        if (sIndexKey != null)
                            sIndexKey += ",";
                        sIndexKey += s;
                    }
                }
                return sIndexKey;
            }
        }
    }
}
