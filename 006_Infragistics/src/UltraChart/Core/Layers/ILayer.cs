using System;
using System.Collections;

using Infragistics.UltraChart.Data;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Core.ColorModel;
using System.Drawing;
using Infragistics.WebUI.UltraWebChart;

namespace Infragistics.UltraChart.Core.Layers
{
    /// <summary>
    /// Interaction event kinds.
    /// </summary>
    public enum EventType1
    {
        MouseHover,
        MouseOut,
        ItemSelected,
        Scroll,
    }

	/// <summary>
	/// Holds a value (Y) together with its Number and Index.
	/// </summary>
	internal struct PieRow
	{
		internal double Y;
		internal int Number;
		internal int Index;
	}

	/// <summary>
	/// Ways a set-label axis can be laid out.
	/// </summary>
	public enum SetLabelAxisType
	{
		GroupBySeries,
		ContinuousData,
		DateData,
	}

	public enum LinearAxisType
	{
		NumericData,
		ItemRowLabeling,
		ItemColumnLabeling,
	}

    /// <summary>
    /// Required for all layers in the chart.
    /// </summary>
    public interface ILayer
    {
		// Declared here so that derived layers from other assemblies can call it.
        void FillSceneGraph( SceneGraph scene );

        IColorModel ChartColorModel { get; set; }
        IChartData ChartData { get; set; }
        ChartCore ChartCore { get; set; }
        IChartComponent ChartComponent { get; set; }

		/// <summary>
		/// The layer's given area; GetInnerBounds returns the plotting area inside it.
		/// </summary>
		System.Drawing.Rectangle OuterBound {get;set;}
        System.Drawing.Rectangle GetInnerBounds();
        /// <summary>
        /// Reports why the current data cannot be drawn by this layer.
        /// </summary>
        string GetDataInvalidMessage();

		/// <summary>
		/// Identifies the specific layer for tracking.
		/// </summary>
		string LayerID{ get; set; }

		// Visibility hint for tooltip manager
		bool Visible{ get; set; }

        // Grid line drawing
        System.Collections.Hashtable Grid
        { get; set; }
	}
}
