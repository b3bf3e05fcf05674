// Plain stand-in for the chart engine core (a renderer, not rebuilt): the style enums that the
// chart control's own files name. Members are those the files use.
namespace Infragistics.UltraChart.Shared.Styles
{
	public enum ChartType
	{
		AreaChart, AreaChart3D, BarChart, BarChart3D, BubbleChart, CandleChart, ColumnChart, ColumnChart3D,
		ColumnLineChart, Composite, DoughnutChart, GanttChart, HeatMapChart, HeatMapChart3D, LineChart,
		LineChart3D, ParetoChart, PieChart, PieChart3D, PolarChart, RadarChart, ScatterChart, ScatterLineChart,
		SplineAreaChart, SplineChart, Stack3DBarChart, Stack3DColumnChart, StackAreaChart, StackBarChart,
		StackColumnChart, StackLineChart, StackSplineAreaChart, StackSplineChart, StepAreaChart, StepLineChart
	}

	public enum AxisRangeType { Automatic, Custom }
	public enum AxisTickStyle { Percentage, Smart, SpecifiedValue }
	public enum NumericAxisType { Linear, Logarithmic }
	public enum TitleLocation { Top, Left, Right, Bottom }
	public enum TextOrientation { Horizontal, VerticalLeftFacing, VerticalRightFacing }
	public enum LineDrawStyle { Solid, Dot }
	public enum LineCapStyle { NoAnchor }
	public enum AxisNumber { X_Axis, Y_Axis, Z_Axis, X2_Axis, Y2_Axis, Z2_Axis }
	public enum RulerGenre { Numeric }
	public enum SupportedImageType { Bmp, Jpeg, Png, Tiff }
	public enum RenderingType { Image, Svg, Flash }
	public enum GradientStyle { None }
	public enum ScriptLanguage { JavaScript, VBScript }
	public enum CacheLevel { ImageLevelCache, LayerLevelCache, AdornmentLayerCache }
	public enum ImageFitStyle { Centered, StretchedFit }
	public enum ImageDeploymentScenario { FileSystem, Session, File }
	public enum PresetType { All }
	public enum SymbolIcon { Circle }
	public enum SymbolIconSize { Medium }
	public enum TooltipDisplay { Never, MouseMove, MouseClick }
	public enum TooltipFormat { None, DataValue }
	public enum TooltipOverflow { None }
	public enum SliceLabelStyle { None, Custom }
	public enum LabelRenderLocation { ChartLayer }
	public enum NullHandling { Zero }
	public enum HeatMapRenderQuality { Medium }
}
