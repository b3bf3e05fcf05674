#region Using directives

using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.Design;
using System.Data;
using System.Drawing.Design;

using Infragistics.UltraChart.Data;
using Infragistics.UltraChart.Core;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.WebUI.Design;

#endregion // Using directives

namespace Infragistics.WebUI.UltraWebChart
{
	/// <summary>
	/// WebEventAppearance class is designed to informs the IDE how the associated property
	/// should be filled out and which values are legal for a client-side script event handler.
	/// </summary>
	public class WebEventAppearance : ChartAppearance
	{

		/// <summary>
		/// WebEventAppearance constructor.
		/// </summary>
		public WebEventAppearance() : base() {}

		// not exposed to the IDE values
		private const string ClientSideEventEditor = "Infragistics.WebUI.Design.ClientSideEventEditor, Pelvalio.WebUI.Design.v5.3, Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";
		/// <summary>
		/// The setter converts null to "", so the Length checks below never see null. The other
		/// listeners follow the same rule.
		/// </summary>
		private string OverListener = "";

		/// <summary>
		/// Returns/assigns client-side script to run when the user moves the mouse over an item in the chart. Use this event handler when you need to provide custom chart behavior. It is also used by the Tooltip.FormatString property.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("this_ref, row, column, value, row_label, column_label, evt_type, layer_id")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnMouseOver
		{
			// This script also backs Tooltip.FormatString, so clearing it affects tooltips as
			// well.
			get { return OverListener; }
			set 
			{ 
				if (value == null)
					value = "";
				OverListener = value; 
			}
		}
		

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnMouseOver()
		{
			// An empty script counts as the default and is not written to the page markup.
			return OverListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnMouseOver()
		{
			OverListener = "";
		}		
		
		// not exposed to the IDE values
		private string OutListener = "";

		/// <summary>
		/// Returns/assigns client-side script to run when the user moves the mouse outside the bounds of an item in the chart.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("this_ref, row, column, value, row_label, column_label, evt_type, layer_id")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnMouseOut
		{
			get { return OutListener; }
			set 
			{
				if (value == null)
					value = "";
				OutListener = value; 
			}
		}
		

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnMouseOut()
		{
			return OutListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnMouseOut()
		{
			OutListener = "";
		}		
		
		// not exposed to the IDE values
		private string ClickListener = "";
		/// <summary>
		/// Returns/assigns client-side script to run when the user clicks an item in the chart. Use this event handler when you need to provide custom chart behavior. To drill up or drill down into the chart, use the built-in drill up and drill down behaviors instead of the ClientOnMouseClick event.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("this_ref, row, column, value, row_label, column_label, evt_type, layer_id")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnMouseClick
		{
			get { return ClickListener; }
			set 
			{
				if (value == null)
					value = "";
				ClickListener = value;
			}
		}

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnMouseClick()
		{
			return ClickListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnMouseClick()
		{
			ClickListener = "";
		}		
				
		// none exposed to the IDE values
		private string DrilledDownListener = "";
		/// <summary>
		/// Returns/assigns client-side script to run when the user drills up or drills down into the chart.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("this_ref, row, column, value, row_label, column_label, evt_type, layer_id")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnDrilledDown
		{
			get { return DrilledDownListener; }
			set 
			{
				if (value == null)
					value = "";
				DrilledDownListener = value;
			}
		}

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnDrilledDown()
		{
			return DrilledDownListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnDrilledDown()
		{
			DrilledDownListener = "";
		}		
				
		/// <summary>
		/// Returns a string description of this component.
		/// </summary>
		/// <returns>Returns a string description of this component.</returns>
		public override string ToString()
		{
			string returnee = "";

			// Only the over, out and click scripts appear in this summary; the other events are
			// not listed.
			returnee += (OverListener.Length > 0)	   ? "OVER("+OverListener+") " : "";
			returnee += (OutListener.Length > 0)	   ? "OUT("+OutListener+") " : "";
			returnee += (ClickListener.Length > 0)		? "CLICK("+ClickListener+") " : "";
			if ( returnee.Length < 1 )
			{
				// Falls back to a localized placeholder when none of the three listed scripts is
				// set.
				returnee += SR.GetString( "Web_SR_3");
			}

			return returnee;
		}

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		public bool ShouldSerialize()
		{
			// Persists the object if any listed script is non-empty.
			return ShouldSerializeClientOnMouseClick()
				|| ShouldSerializeClientOnMouseOut()
				|| ShouldSerializeClientOnMouseOver()
				|| ShouldSerializeClientOnChartScroll()
				|| ShouldSerializeClientOnCrosshairMove()
				|| ShouldSerializeClientOnDrilledDown()
				|| ShouldSerializeClientOnHideTooltip()
				|| ShouldSerializeClientOnShowCrosshair()
				|| ShouldSerializeClientOnHideCrosshair()
				|| ShouldSerializeClientOnShowTooltip();
		}

		// not exposed to the IDE values
		// shows the tooltip display
		private string ShowTooltipListener = "";
		/// <summary>
		/// Returns or assigns client-side script to run when you display the tooltip in the chart.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("text, tooltip_ref")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnShowTooltip
		{
			get { return ShowTooltipListener; }
			// Same null-to-empty rule as the other setters, written inline.
			set { ShowTooltipListener = value == null ? "" : value; }
		}
		
		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnShowTooltip()
		{
			return ShowTooltipListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnShowTooltip()
		{
			ShowTooltipListener = "";
		}		
		
		// not exposed to the IDE values
		// hides the tooltip display
		private string HideTooltipListener = "";
		/// <summary>
		/// Returns or assigns client-side script to run when you hide the tooltip in the chart.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("text, tooltip_ref")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnHideTooltip
		{
			get { return HideTooltipListener; }
			set 
			{
				if (value == null)
					value = "";
				HideTooltipListener = value;
			}
		}
		
		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnHideTooltip()
		{
			return HideTooltipListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnHideTooltip()
		{
			HideTooltipListener = "";
		}		
				
		// not exposed to the IDE values
		// displays a crosshair
		private string ShowCrosshairListener = "";
		/// <summary>
		/// Returns or assigns client-side script to run when you display a crosshair in the chart.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("x, y")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnShowCrosshair
		{
			get { return ShowCrosshairListener; }
			set 
			{
				if (value == null)
					value = "";
				ShowCrosshairListener = value;
			}
		}

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnShowCrosshair()
		{
			return ShowCrosshairListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnShowCrosshair()
		{
			ShowCrosshairListener = "";
		}		
		
		
		// not exposed to the IDE values
		// hides the crosshair
		private string HideCrosshairListener = "";
		/// <summary>
		/// Returns or assigns client-side script to run when you hide a crosshair in the chart.
		/// </summary>
		[Editor(Infragistics.WebUI.UltraWebChart.WebEventAppearance.ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("x, y")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnHideCrosshair
		{
			get { return HideCrosshairListener; }
			set 
			{ 
				if (value == null)
					value = "";
				HideCrosshairListener = value;
			}
		}

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnHideCrosshair()
		{
			return HideCrosshairListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnHideCrosshair()
		{
			HideCrosshairListener = "";
		}		
				

		// not exposed to the IDE values
		// moves the crosshair
		private string CrosshairMoveListener = "";
		/// <summary>
		/// Returns or assigns client-side script to run when you move the position of the crosshair in the chart.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("x, y")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnCrosshairMove
		{
			get { return CrosshairMoveListener; }
			set 
			{ 
				if (value == null)
					value = "";
				CrosshairMoveListener = value; 
			}
		}
		
		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnCrosshairMove()
		{
			return CrosshairMoveListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnCrosshairMove()
		{
			CrosshairMoveListener = "";
		}		
		
		// not exposed to the IDE values
		// scrolls the chart
		private string ChartScrollListener = "";
		/// <summary>
		/// Returns or assigns client-side script to run when you scroll the chart.
		/// </summary>
		[Editor(ClientSideEventEditor, typeof(System.Drawing.Design.UITypeEditor))]
		[ClientSideEventArguments("oIGScrollBar")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[LocalizedDescription("SR_147")]
		public string ClientOnChartScroll
		{
			get { return ChartScrollListener; }
			set 
			{ 
				if (value == null)
					value = "";
				ChartScrollListener = value; 
			}
		}

		/// <summary>
		/// The serialization routine for this component (specific to TypeDescriptionProvider).
		/// </summary>
		/// <returns>Returns false if this property should not be serialized (matches DefaultValue attribute).</returns>
		protected bool ShouldSerializeClientOnChartScroll()
		{
			return ChartScrollListener.Length > 0;
		}

		/// <summary>
		/// Resets this component (specific to TypeDescriptionProvider).
		/// </summary>
		public void ResetClientOnChartScroll()
		{
			ChartScrollListener = "";
		}		
				
		/// <summary>
		/// Resets all properties for this component (specific to TypeDescriptionProvider).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]		
		public void Reset()
		{
			// Each reset is independent, so the order of these calls does not matter.
			ResetClientOnChartScroll();
			ResetClientOnCrosshairMove();
			ResetClientOnDrilledDown();
			ResetClientOnHideCrosshair();
			ResetClientOnHideTooltip();
			ResetClientOnMouseClick();
			ResetClientOnMouseOut();
			ResetClientOnMouseOver();
			ResetClientOnShowCrosshair();
			ResetClientOnShowTooltip();
		}

	}
}
