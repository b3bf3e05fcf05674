/*
 * Draws two opaque red reference lines into the chart's scene graph. The vertical line sits at the
 * X axis's zero (or window minimum) and spans the Y axis's mapped range. The horizontal line sits
 * at the Y axis's zero and spans the X axis's range. Each line is added only when its value is
 * visible on its own axis.
 */
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Core.Primitives;
using Size = System.Drawing.Size;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Design;
using Infragistics.UltraChart.Shared.Styles;
using Infragistics.UltraChart.Core.Util;
using V = Infragistics.UltraChart.Core;
using I = Infragistics.UltraChart.Resources;


namespace Infragistics.UltraChart.Core.Layers
{
	#region ZeroAlignAxesLayer

	public class ZeroAlignAxesLayer : Layer
	{
		public ZeroAlignAxesLayer(I.IChartComponent component, ChartCore core) : base(component, core) {}

		public override void FillSceneGraph(SceneGraph scene)
		{
			DataAppearance v = (DataAppearance)component.GetChartAppearance(ChartAppearanceTypes.Data);
			
			IAdvanceAxis x = (IAdvanceAxis)Grid["X"];
			IAdvanceAxis y = (IAdvanceAxis)Grid["Y"];
						
			object xZeroValue = null;
			object yZeroValue = null;
			// When ZeroAligned is off, each line falls at its axis's window minimum instead of
			// zero.
			if (v.ZeroAligned)
			{
				xZeroValue = x.Zero;
				yZeroValue = y.Zero;
			} 
			else
			{
				xZeroValue = x.WindowMinimum;
				yZeroValue = y.WindowMinimum;
			}
			
			if (x.ItemVisible( xZeroValue ) )
			{
				// Map turns the data value into a pixel coordinate, and the cast to int truncates
				// it.
				int zeroPosX = (int)x.Map(xZeroValue);
				Line line = new Line( new Point(zeroPosX, (int)y.MapMinimum),
									  new Point(zeroPosX, (int)y.MapMaximum));
				line.PE.Stroke = Color.Red;
				// A stroke opacity of 255 makes the line fully opaque.
				line.PE.StrokeOpacity = 255;
				scene.Add(line);
			}
			
			if (y.ItemVisible( yZeroValue ) )
			{
				int zeroPosY = (int)y.Map(yZeroValue);
				Line line = new Line( new Point( (int)x.MapMinimum, zeroPosY),
					new Point( (int)x.MapMaximum, zeroPosY) );
				line.PE.Stroke = Color.Red;
				line.PE.StrokeOpacity = 255;
				scene.Add(line);
			}
		}
	}
	#endregion
}
