// Plain stand-in for the chart engine core (a renderer, not rebuilt): the component interface
// that the chart control implements and its appearance and layer classes call back through.
using System;
using System.Drawing;
using Infragistics.UltraChart.Shared.Styles;
using Infragistics.UltraChart.Shared.Events;
using Infragistics.UltraChart.Resources.Appearance;

namespace Infragistics.UltraChart.Resources
{
	public enum ChartAppearanceTypes
	{
		Annotations, Area, Axis, AxisX, AxisX2, AxisY, AxisY2, AxisZ, AxisZ2, Bar, Bar3D, Border, Bubble,
		Candle, Color, Column, Column3D, ColumnLine, Composite, Data, Doughnut, Effects, Empty, Gantt, HeatMap,
		Legend, Line, Override, Pareto, Pie, Polar, Radar, Scatter, ScatterLine, Section508, Series, Skin,
		Spline, SplineArea, Stack, TitleBottom, TitleLeft, TitleRight, TitleTop, Tooltip, View3D
	}

	public interface IChartComponent
	{
		void OnInterpolateValues(InterpolateValuesEventArgs e);
		void ResetDemoData();
		object GetProperty(string propName);
		object SetProperty(string propName, object newValue);
		void OnAppearanceChanged();
		void Invalidate(CacheLevel cacheLevel);
		ChartType ChartType { get; }
		ChartAppearance GetChartAppearance(ChartAppearanceTypes appearanceType);
		void ResizeAll();
		void Subscribe(string evtName, EventHandler handler);
		object GetComponentInfo();
		ChartDataEventArgs GetChartInfoFromPoint(Point point);
		void OnUpdated();
		bool IsDesignMode();
	}
}
