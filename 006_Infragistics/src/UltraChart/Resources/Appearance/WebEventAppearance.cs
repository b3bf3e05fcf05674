using System.ComponentModel;
using System.Xml.Serialization;
using System.ComponentModel.Design.Serialization;
using System.Resources;
using Infragistics.UltraChart.Core;

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Defines Property settings for Mouse actions that may invoke client side scripting.
	/// </summary>
	public class WebEventAppearance : ChartAppearance
	{
		#region Field variables

		/// <summary>
		/// Every listener starts empty and its setter turns null into empty, so Length can be read
		/// without a null check.
		/// </summary>
		private string OverListener = "";
		private string OutListener = "";
		private string ClickListener = "";
		private string DrilledDownListener = "";
		private string CrosshairMoveListener = "";
		private string HideCrosshairListener = "";
		private string ShowCrosshairListener = "";
		private string HideTooltipListener = "";
		private string ShowTooltipListener = "";
		private string ChartScrollListener = "";
		#endregion Field variables

		#region Constructor
		/// <summary>
		/// Default constructor for the class.
		/// </summary>
		public WebEventAppearance()
		{
		}

		#endregion Constructor

		#region Properties and Methods

		/// <summary>
		/// Event triggered when hovering over an item on a chart when 'Click Enabled' is selected. 
		/// </summary>
		/// <remarks>
		/// <para class="body">You may execute any client side scripting from this event.</para>
		/// <para class="body">This can also be a semi-colon(;) delimited list of calls.</para>
		/// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnMouseOver
		{
			get 
			{
				return OverListener;
			}

			set 
			{ 
				// Storing empty instead of null keeps ShouldSerializeClientOnMouseOver and
				// ToString free of null checks.
				if (value == null)
					value = "";

				OverListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnMouseOver will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnMouseOver()
		{
			// Only a non-empty script is serialized; empty is the default.
			return OverListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnMouseOver to the default, empty string.
		/// </summary>
		public void ResetClientOnMouseOver()
		{
			// Sets the field directly; unlike the chart appearance properties, these setters and
			// resets never call UpdateAll.
			OverListener = "";
		}

		/// <summary>
		/// Event triggered when hovering away from an item on the chart when 'Click Enabled' is selected. 
		/// </summary>
		/// <remarks>
		/// <para class="body">You may execute any client side scripting from this event.</para>
		/// <para class="body">This can also be a semi-colon(;) delimited list of calls.</para>
		/// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnMouseOut
		{
			get 
			{
				return OutListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				OutListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnMouseOut will be serialized.
		/// </summary>
		/// <returns>True if the value of ClientOnMouseOut will be serialized, false otherwise.</returns>
		protected bool ShouldSerializeClientOnMouseOut()
		{
			return OutListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnMouseOut to the default, empty string.
		/// </summary>
		public void ResetClientOnMouseOut()
		{
			OutListener = "";
		}


		/// <summary>
		/// Event triggered when clicking an item on the chart when 'Click Enabled' is selected. 
		/// </summary>
		/// <remarks>
		/// <para class="body">You may execute any client side scripting from this event.</para>
		/// <para class="body">This can also be a semi-colon(;) delimited list of calls.</para>
		/// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnMouseClick
		{
			get 
			{
				return ClickListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				ClickListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnMouseClick will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnMouseClick()
		{
			return ClickListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnMouseClick to the default, empty string.
		/// </summary>
		public void ResetClientOnMouseClick()
		{
			ClickListener = "";
		}

		/// <summary>
		/// Event triggered when a 'table' type drilldown has occurred.
		/// </summary>
		/// <remarks>
		/// <para class="body">You may execute any client side scripting from this event.</para>
		/// </remarks>
		[LocalizedDescription("TBD")]
		[NotifyParentProperty(true)]
		public string ClientOnDrilledDown
		{
			get 
			{
				return DrilledDownListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				DrilledDownListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnDrilledDown will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnDrilledDown()
		{
			return DrilledDownListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnDrilledDown to the default, empty string.
		/// </summary>
		public void ResetClientOnDrilledDown()
		{
			DrilledDownListener = "";
		}

		/// <summary>
		/// Returns the defined mouse event actions for this instance.
		/// </summary>
		public override string ToString()
		{
			string styleState = "";
			// Each non-empty handler adds a marker and a trailing space; for example, only a click
			// handler "f()" gives "CLICK(f()) ".
			styleState += (OverListener.Length > 0) ? "OVER(" + OverListener + ") " : "";
			styleState += (OutListener.Length > 0) ? "OUT(" + OutListener + ") " : "";
			styleState += (ClickListener.Length > 0) ? "CLICK(" + ClickListener + ") " : "";

			// With none of the three mouse handlers set, the localized placeholder is returned;
			// the other listeners never appear here.
			if (styleState.Length < 1)
				styleState += SR.GetString("SR_18");

			return styleState;
		}

		#endregion Properties and Methods

		#region Methods



		/// <summary>
		/// Returns true if any of the mouse event property values will be serialized.
		/// </summary>
		public bool ShouldSerialize()
		{
			// return true if at least 1 mouse event property listener present
			return	ShouldSerializeClientOnMouseClick() ||
					ShouldSerializeClientOnMouseOut()	||
					ShouldSerializeClientOnMouseOver();
		}

		/// <summary>
		/// Event for chart tooltip.
		/// </summary>
		/// <remarks>
		/// <para class="body">This event is fired prior to the tooltip being displayed.</para>
		/// <para class="body">This is the point at which you can customize or override the displayed tooltip.</para>
		/// <para class="body">You can cancel the display of the tooltip altogether by returning "false;" from this event.</para>
		/// <para class="body">If the server sets chart.ChartType.TooltipShowing to true, this event is fired when anchoring the tooltip to the client.  If the server sets chart.ChartType.ToolTipShowing to false, no tooltips are displayed.</para>
		/// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnShowTooltip
		{
			get 
			{
				return ShowTooltipListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				ShowTooltipListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnShowTooltip will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnShowTooltip()
		{
			return ShowTooltipListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnShowTooltip to the default, empty string.
		/// </summary>
		public void ResetClientOnShowTooltip()
		{
			ShowTooltipListener = "";
		}

		/// <summary>
		/// Event for chart tooltip.
		/// </summary>
		/// <remarks>
		/// <para class="body">This event is fired when the tooltip hide time has been reached, or if the mouse has moved away from the chart data.</para>
		/// <para class="body">By hiding the tooltip server side (subscribing to the TooltipDisplay event and setting chart.ChartType.TooltipShowing to false), this event will no longer be triggered.</para>
		/// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnHideTooltip
		{
			get 
			{
				return HideTooltipListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				HideTooltipListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnHideTooltip will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnHideTooltip()
		{
			return HideTooltipListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnHideTooltip to the default, empty string.
		/// </summary>
		public void ResetClientOnHideTooltip()
		{
			HideTooltipListener = "";
		}




        /// <summary>
        /// Event for chart crosshair.
        /// </summary>
        /// <remarks>
        /// <para class="body">This event is fired prior to the crosshair being displayed.</para>
        /// <para class="body">This is the point at which you can customize or override the displayed crosshair.</para>
        /// <para class="body">You can cancel the display of the crosshair altogether by returning "false;" from this event.</para>
        /// <para class="body">If the server sets chart.ChartType.Crosshair.Visible to true, this event is fired when anchoring a crosshair point to the client.  If the server sets chart.ChartType.Crosshair.Visible to false, no crosshairs are displayed.</para>
        /// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnShowCrosshair
		{
			get 
			{
				return ShowCrosshairListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				ShowCrosshairListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnShowCrosshair will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnShowCrosshair()
		{
			return ShowCrosshairListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnShowCrosshair to the default, empty string.
		/// </summary>
		public void ResetClientOnShowCrosshair()
		{
			ShowCrosshairListener = "";
		}

        /// <summary>
        /// Event for chart crosshair.
        /// </summary>
        /// <remarks>
        /// <para class="body">This event is fired when the crosshair hide time has been reached, or if the mouse has moved away from the chart data.</para>
        /// <para class="body">By hiding the crosshair server side (subscribing to the CrosshairDisplay event and setting chart.ChartType.Crosshair.Visible to false), this event will no longer be triggered.</para>
        /// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnHideCrosshair
		{
			get 
			{
				return HideCrosshairListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				HideCrosshairListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnHideCrosshair will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnHideCrosshair()
		{
			return HideCrosshairListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnHideCrosshair to the default, empty string.
		/// </summary>
		public void ResetClientOnHideCrosshair()
		{
			HideCrosshairListener = "";
		}





        /// <summary>
        /// Event for chart crosshair.
        /// </summary>
        /// <remarks>
        /// <para class="body">This event is fired when the crosshair moves along the chart.</para>
        /// <para class="body">If the server sets chart.ChartType.Crosshair.Visible to true, this event is fired when anchoring a crosshair point to the client.</para>
        /// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnCrosshairMove
		{
			get 
			{
				return CrosshairMoveListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				CrosshairMoveListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnCrosshairMove will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnCrosshairMove()
		{
			return CrosshairMoveListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnCrosshairMove to the default, empty string.
		/// </summary>
		public void ResetClientOnCrosshairMove()
		{
			CrosshairMoveListener = "";
		}




        /// <summary>
        /// Event for chart scrolling actions inside the chart area and axis.
        /// </summary>
        /// <remarks>
        /// <para class="body">This event is fired when the user attempts to scroll the chart in any other way other than zoom/pan.</para>
        /// <para class="body">Indexed scrolling, when 'Indexed' is set to true in the ScaleRange object, is an example of this other type of scrolling, in which looking around the chart using the desired scrolling mechanism will also fire this event.</para>
        /// </remarks>
		[LocalizedDescription("SR_147")]
		[NotifyParentProperty(true)]
		public string ClientOnChartScroll
		{
			get 
			{
				return ChartScrollListener;
			}

			set 
			{ 
				if (value == null)
					value = "";

				ChartScrollListener = value;
			}
		}

		/// <summary>
		/// If true, the value of ClientOnChartScroll will be serialized.
		/// </summary>
		protected bool ShouldSerializeClientOnChartScroll()
		{
			return ChartScrollListener.Length > 0;
		}

		/// <summary>
		/// Resets the value of ClientOnChartScroll to the default, empty string.
		/// </summary>
		public void ResetClientOnChartScroll()
		{
			ChartScrollListener = "";
		}

		#endregion Methods

		/// <summary>
		/// Clears all set events handlers for this client.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Reset()
		{
			// Clears all ten listeners, which covers more than ShouldSerialize checks.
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
