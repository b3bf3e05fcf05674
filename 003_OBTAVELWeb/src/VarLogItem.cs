using System;

namespace OBTAVEL.Web
{
	/// <summary>One integer reading of a printer variable (VarLog) and when it was taken.</summary>
	public class VarLogItem
	{
		public int iValue;
		public DateTime dtDateTime;

		public VarLogItem(int iValue, DateTime dtDateTime)
		{
			this.iValue = iValue;
			this.dtDateTime = dtDateTime;
		}
	}
}
