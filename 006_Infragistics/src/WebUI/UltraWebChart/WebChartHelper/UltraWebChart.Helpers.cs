/*
 * Control builder for the web chart; it resolves child tag types by deferring entirely to the base
 * ControlBuilder.
 */
using System;
using System.Web.UI;

namespace Infragistics.WebUI.UltraWebChart.WebChartHelper
{
	public class UltraWebChartBuilder : ControlBuilder
	{
		public override Type GetChildControlType(String tagName,System.Collections.IDictionary attributes )
		{
			return base.GetChildControlType (tagName, attributes);
		}
	}
}
