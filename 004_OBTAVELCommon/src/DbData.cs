/*
 * Collects name/value pairs into one flat list, name then value, and returns them as an array;
 * each Add returns this for chaining.
 */
using System;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common
{
  public class DbData
  {
    List<object> data = new List<object>();
    public DbData Add(string name, object value)
    {
      data.Add(name);
      data.Add(value);
      return this;
    }
    public DbData Add(DbField df, object value)
    {
      data.Add(df.name);
      data.Add(value);
      return this;
    }
    public object[] Array() { return data.ToArray(); }
  }
}
