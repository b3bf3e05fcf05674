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
	public enum AxisTickStyle { Percentage, DataInterval, Smart, SpecifiedValue }
	public enum NumericAxisType { Linear, Logarithmic }
	public enum TitleLocation { Top, Left, Right, Bottom }
	public enum TextOrientation { Horizontal, VerticalLeftFacing, VerticalRightFacing, Custom }
	public enum LineDrawStyle { Solid, Dash, Dot, DashDot, DashDotDot }
	public enum LineCapStyle { NoAnchor, Flat, Square, Round, Triangle, RoundAnchor, SquareAnchor, DiamondAnchor, ArrowAnchor }
	public enum AxisNumber { X_Axis, Y_Axis, Z_Axis, X2_Axis, Y2_Axis, Z2_Axis }
	public enum RulerGenre { Numeric, Time }
	public enum SupportedImageType { Bmp, Jpeg, Png, Tiff, Gif }
	public enum RenderingType { Image, Svg, Flash }
	public enum GradientStyle { None, Horizontal, Vertical, ForwardDiagonal, BackwardDiagonal, Circular }
	public enum ScriptLanguage { JavaScript, VBScript }
	public enum CacheLevel { ImageLevelCache, LayerLevelCache, AdornmentLayerCache }
	public enum ImageFitStyle { Centered, StretchedFit }
	public enum ImageDeploymentScenario { FileSystem, Session, File }
	public enum PresetType { All, Appearance }
	public enum SymbolIcon { Circle, Square }
	public enum SymbolIconSize { Small, Medium, Large }
	public enum TooltipDisplay { Never, MouseMove, MouseClick }
	public enum TooltipFormat { None, DataValue, Custom }
	public enum TooltipOverflow { None, ClientArea }
	public enum SliceLabelStyle { None, Custom }
	public enum LabelRenderLocation { ChartLayer }
	public enum NullHandling { Zero, DontPlot }
	public enum HeatMapRenderQuality { Low, Medium, High }
}
