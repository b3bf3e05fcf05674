/*
 * Adds short chainable aliases to StringBuilder: __ appends a line break or a line, and _ appends
 * a value. The sequence overloads append their items separated by commas with no spaces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PSVCore
{
	public static class StringBuilderExtensions
	{
		public static StringBuilder __(this StringBuilder sb)
		{
			sb.AppendLine();
			return sb;
		}
		public static StringBuilder __(this StringBuilder sb, string s)
		{
			sb.AppendLine(s);
			return sb;
		}
		public static StringBuilder _(this StringBuilder sb, string s)
		{
			sb.Append(s);
			return sb;
		}
		public static StringBuilder _(this StringBuilder sb, int i)
		{
			sb.Append(i);
			return sb;
		}
		public static StringBuilder _(this StringBuilder sb, IEnumerable<double> values)
		{
			bool first = true;
			foreach (var value in values)
			{
				if (first) first = false;
				else sb.Append(",");
				// Numbers are formatted with the current culture.
				sb.Append(((double)value).ToString());
			}
			return sb;
		}
		public static StringBuilder _(this StringBuilder sb, IEnumerable<int> values)
		{
			bool first = true;
			foreach (var value in values)
			{
				if (first) first = false;
				else sb.Append(",");
				sb.Append(value.ToString());
			}
			return sb;
		}
		public static StringBuilder _(this StringBuilder sb, IEnumerable<string> values)
		{
			bool first = true;
			foreach (var value in values)
			{
				if (first) first = false;
				else sb.Append(",");
				// Each string is wrapped in single quotes exactly as it is. An empty sequence
				// appends nothing.
				sb.Append("'" + value + "'");
			}
			return sb;
		}
	}
}
