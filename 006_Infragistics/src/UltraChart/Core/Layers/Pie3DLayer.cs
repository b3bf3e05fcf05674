/*
 * Builds the scene for a 3D pie chart, where each data value becomes a wedge whose sweep follows
 * its absolute value, with an optional label and leader line. FillSceneGraph sums the absolute
 * values of one data column, or of the first numeric series, then walks the rows in order while
 * advancing a running start angle. Rows below the others percentage are set aside and merged into
 * one others wedge drawn after all the rest. Row, value and percent are written into the chart
 * core's environment before each label is formatted, so formatting reads whatever the latest row
 * stored. The slice count, others total and others list can be read after a fill, and SetData sets
 * the count to -1 until the next fill.
 */
#region Using directives

using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;

using Infragistics.UltraChart.Core;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Core.Util;
using Infragistics.UltraChart.Data;
using Infragistics.UltraChart.Data.Grid;
using Infragistics.UltraChart.Data.Series;
using Infragistics.UltraChart.Shared.Styles;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Core.ColorModel;
#endregion Using directives

namespace Infragistics.UltraChart.Core.Layers
{
    public class Pie3DLayer : ChartLayer3D
    {
        // Fields

        internal bool Doughnut = false;
		/// <summary>
		/// Only XSTACK, YSTACK and ZSTACK set the wedge origin in the switch statements below; the
		/// value is also passed to every Wedge3D.
		/// </summary>
		public int Orientation = ZSTACK;
        
        /// <summary>
        /// Overwritten from the pie appearance at the start of each fill, so a value set directly
        /// only lasts until then.
        /// </summary>
        public float PieThickness = 20;
		public System.Drawing.Color InnerColor = System.Drawing.Color.AliceBlue;
        
        /// <summary>
        /// Sum of the absolute slice values from the last fill; reset to 0 at the start of each
        /// fill and left at 0 when the total is zero.
        /// </summary>
        private double totalVal = 0d;

		/// <summary>
		/// -1 after SetData until the next fill, then the number of wedges built, including those
		/// left out of the scene by the min/max range.
		/// </summary>
		private int sliceCount = 0;

		/// <summary>
		/// Running total of the absolute values merged into the others slice; reset just before the
		/// slice loop of each fill.
		/// </summary>
		protected double othersCumulativeTotal = 0d;
		private ArrayList othersArrayList = new ArrayList();
		
		//Methods
	
		
		
		public Pie3DLayer(Infragistics.UltraChart.Resources.IChartComponent component, ChartCore core) : base(component, core)
		{			
		}

		
		/// <summary>
		/// Returns the pie appearance, which FillSceneGraphOld casts to PieChartAppearance.
		/// </summary>
		public override ChartAppearance GetAppearance()
		{
			return component.GetChartAppearance(ChartAppearanceTypes.Pie);
		}


        public override void SetData(IChartData data)
        {
            base.SetData(data);
            // Marks the count as not yet computed for the new data.
            sliceCount = -1;
        }


        public override void FillSceneGraph(SceneGraph scene)
		{
			// The base layer adds its items first; wedges, labels and the closing bounding-box
			// epoch follow.
			base.FillSceneGraph(scene);		
			
			FillSceneGraphOld(scene);
		}


		private void FillSceneGraphOld(SceneGraph scene)
		{
			// When UseMinMax is on, wedges and labels whose value lies outside [MinValue,
			// MaxValue] are still built and still take up their angle, but are not added to the
			// scene.
			DataAppearance da = (DataAppearance)component.GetChartAppearance(ChartAppearanceTypes.Data);							
			double minValue = da.MinValue;
			double maxValue = da.MaxValue;
			bool isUseMinMax = da.UseMinMax;

			totalVal = 0;
			PieChartAppearance pieApp = (PieChartAppearance)GetAppearance();
			this.PieThickness = pieApp.PieThickness;
            ColorAppearance ap = (ColorAppearance)component.GetChartAppearance(ChartAppearanceTypes.Color);
            // Colours with alpha under 230 turn face culling off and sort object-wise, so back
            // faces stay drawn; otherwise culling is on and sorting is face-wise.
            if (ap.AlphaLevel < 230)
            {
                scene.Add(Epoch.GetTypeOf(EpochType.FaceCullingOff));
                scene.Add(Epoch.GetTypeOf(EpochType.ObjectWise));
            }
            else
            {
                scene.Add(Epoch.GetTypeOf(EpochType.FaceCullingOn));
                scene.Add(Epoch.GetTypeOf(EpochType.FaceWise));
            }
			Point center = new Point(outerBounds.X+outerBounds.Width/2,outerBounds.Y+outerBounds.Height/2);

			// Counting restarts here, so a zero total below leaves the count at 0.
			sliceCount = 0;
			int dataColumn = pieApp.ColumnIndex;
			int cols = this.data.GetColumnCount();
            // Expose the data column via the environment in case it is needed
            // in the language specific formatting or in the label events.
            this.ChartCore.Environment[ "DATA_COLUMN" ] = dataColumn;

            #region Code to let user explicitly break a slice.

			IList explicitBrokenSlices = pieApp.GetOnlyExplicitlyBrokenSlices();
			#endregion Code to let user explicitly break a slice.

            #region Code to ensure only one column of data is rendered by a Pie Chart
			IChartDataFilter cdf = null;
			if (this.data is IChartDataFilter)
			{
				cdf = this.data as IChartDataFilter;
				int rawColumnCount = cdf.GetRawData().GetColumnCount();                
				// Maps the configured column to its index in the filtered data; -1 means that
				// column is not present, so the first column is used and written back to the
				// appearance.
				dataColumn = cdf.GetFilteredColumnNumber(pieApp.ColumnIndex);
				if (dataColumn == -1)
				{
					dataColumn = 0;
					pieApp.SetDataColumnIndex( dataColumn );
				}				
			}
			else if ( this.data is ChartDemoData )
			{
				dataColumn = DefaultConstants.D_PieChartDataColIndex;
			}		
			#endregion Code to ensure only one column of data is rendered by a Pie Chart

			int  rows = this.data.GetRowCount();

			double totalV = 0;
			SeriesCollection gsc = this.data as SeriesCollection;
			// Use the first numeric series in the collection.
            NumericSeries ns = null;
            // A non-empty series collection replaces the grid: the first NumericSeries sets the
            // row count and the total, and null points are skipped. If no series is numeric, ns
            // stays null, totalV stays 0 and the method returns at the zero check.
            if (gsc != null && gsc.Count > 0)
            {
                foreach (ISeries es in gsc)
                {
                    ns = es as NumericSeries;

                    if (ns != null)
                    {
                        rows = ns.Points.Count;
                        for (int i = 0; i < rows; i++)
                        {
                            NumericDataPoint ndp = ns.Points[i];

                            if (ndp != null)
                                totalV += System.Math.Abs(ndp.Value);
                        }

                        break;
                    }
                }
            }
			else
			{
				// Absolute values are summed so negative values still get a positive share of the
				// circle.
				for (int i = 0; i < rows; i++)
				{
					totalV += System.Math.Abs(this.data.GetValue(i,dataColumn));
				}
			}

			// With a zero total, only a "0.0" label is drawn from the centre with radius 0 and
			// angle 0, and no wedges are built.
			if (totalV == 0)
			{
				AddTextLabelsToScene(scene,"0.0",pieApp,center,0,0);
				return;
			}

			totalVal = totalV;

			string[] indSliceLabels = new string[rows];

            this.ChartCore.Environment[ "LABEL_RENDER_LOCATION" ] = Infragistics.UltraChart.Shared.Styles.LabelRenderLocation.ChartLayer;

            for (int i = 0; i < rows; i++)
			{
                this.ChartCore.Environment[ "DATA_ROW" ] = i;

                double doubleDataValue = double.NaN;				

				// Use the NumericSeries we setup above.
				if (ns != null && ns.Points.Count > i)
				{
					this.ChartCore.Environment[ DefaultConstants.ENV_ITEM_LABEL ] = ns.Points[i].Label;
					doubleDataValue = ns.Points[i].Value;
				}
				else
				{	
					this.ChartCore.Environment[ DefaultConstants.ENV_ITEM_LABEL ] = data.GetRowLabel(i);
					doubleDataValue = this.data.GetValue( i, dataColumn );					
				}

                this.ChartCore.Environment[ DefaultConstants.ENV_DATA_VALUE ] = doubleDataValue;
                this.ChartCore.Environment[ DefaultConstants.ENV_PERCENT_VALUE ] = System.Math.Abs(doubleDataValue) * 100.0d / totalV;
                indSliceLabels[i] = LabelFormatter.replaceKeywords(this.Core.Environment, pieApp.Labels.FormatString);
            }

			int offset = 15; 

			int thickNess = 0;
			// Radius from the smaller side of the bounds less the 15-pixel offset, then scaled in
			// integer steps; e.g. 400x300 bounds give (300-15)/2 = 142, and RadiusFactor 90 gives
			// 142*90/100 = 127.
			int w = ((outerBounds.Width<outerBounds.Height?outerBounds.Width:outerBounds.Height)-offset-thickNess)/2;
             

			//Draw Resource Pie 
			w = w * pieApp.RadiusFactor / 100;

			// alpha is the running start angle in degrees; each drawn slice ends at degree, which
			// becomes the next slice's alpha.
			double alpha = pieApp.StartAngle;
			double value = 0;
		
			double percent = 0d;

            // Use this variable to store the index of the last slice that went into others.
            int lastOthersSlice = 0;

			// When any break option is set, every slice shrinks, not only the slices that are
			// broken.
			bool breakSomething = 
				pieApp.BreakAllSlices ||
				pieApp.BreakOthersSlice ||
				pieApp.BreakAlternatingSlices ||
				(explicitBrokenSlices != null && explicitBrokenSlices.Count > 0) ? true : false;

			othersCumulativeTotal = 0d;
			othersArrayList.Clear();

			for(int row = 0; row < rows; row++)
			{
				// Use the NumericSeries defined above if its available
                if (ns != null && ns.Points.Count > row)
                    value = ns.Points[row].Value;
                else
                    value = this.data.GetValue(row, dataColumn);

				// Explicitly broken slices are matched against the raw row number, so filtering
				// rows does not change which slice breaks; alternating breaks use the filtered row
				// index.
				int currentSlice = (cdf!=null) ? cdf.GetRealRowNumber(row) : row;

				percent = 100 * System.Math.Abs(value)/totalV;

				// Rows below the threshold get no wedge and no angle here; their values are set
				// aside for the single others slice.
				if (percent < pieApp.OthersCategoryPercent)
                {
                    othersArrayList.Add(System.Math.Abs(value));
					othersCumulativeTotal += System.Math.Abs(value);
					lastOthersSlice = row;
				}
				else
				{
					// End angle: the sweep comes from mapping |value| from 0..totalV onto 0..2π
					// and converting the result to degrees with 180/π.
					double degree = alpha + 180 * Axis.dataToAngleLinear(0, totalV, 0, System.Math.PI*2, System.Math.Abs(value))/System.Math.PI;

					// Calculate the center position of the slice.
					Point centerPoint = new Point(center.X, center.Y);
					int radius = w;
                
					// E.g. w 127 with a 10% break gives 127 - 12 = 115. Broken slices move their
					// centre outward by BreakDistancePercentage along (degree+alpha)*π/360, the
					// slice's middle angle in radians; start 0 and end 90 give 45°.
					if (breakSomething)
						radius = w - (int)(pieApp.BreakDistancePercentage * w / 100d);

					// Check for the "BreakAllSlices" property of the PieChart.
					if (pieApp.BreakAllSlices)
						centerPoint = Axis.angularToCartesianReverse(
							center,
							pieApp.BreakDistancePercentage, 
							(degree+alpha)*System.Math.PI/360);
            
					// Check for the "BreakAlternatingSlices" property of the PieChart.
					else if (pieApp.BreakAlternatingSlices && row%2 == 0)
						centerPoint = Axis.angularToCartesianReverse(
							center,
							pieApp.BreakDistancePercentage, 
							(degree+alpha)*System.Math.PI/360);

					else if (explicitBrokenSlices != null && explicitBrokenSlices.Count > 0)
					{
						if (explicitBrokenSlices.Contains(currentSlice))
							centerPoint = Axis.angularToCartesianReverse(
								center,
								pieApp.BreakDistancePercentage, 
								(degree+alpha)*System.Math.PI/360);
					}


					// Create and render a new 3D wedge to represent the slice.
					Vector3D pointC = new Vector3D();
					// Any other orientation leaves pointC at its default.
					switch(Orientation)
					{
						case XSTACK:
						case YSTACK:
						case ZSTACK:
							pointC.x = centerPoint.X;
							pointC.y = centerPoint.Y;
							pointC.z = 0.0f;
						break;
					}

					// The fill colour is chosen from the row, the column and the value.
					System.Drawing.Color wedgeColor = this.ChartColorModel.getFillColor(row, dataColumn, value);
					Wedge3D wedge = new Wedge3D(
						pointC,
						this.PieThickness,
						this.Orientation,
						(float)alpha,(float)degree,
						radius,
						wedgeColor,
						wedgeColor,
						this.ChartColorModel.getOutlineColor( row, dataColumn, value ) );
					// The inner faces reuse the wedge's own fill with its fill opacity.
					wedge.InnerColor = Color.FromArgb((int)wedge.PE.FillOpacity, wedge.PE.Fill); 

					wedge.Chart = ChartType.PieChart3D;

					// Chained assignments give the environment and the wedge the same row and
					// column.
					this.ChartCore.Environment[ "DATA_ROW" ] = 
					wedge.Row = row;
					this.ChartCore.Environment[ "DATA_COLUMN" ] = 
					wedge.Column = dataColumn;

					wedge.Caps = PCaps.Top | PCaps.Bottom | PCaps.Exterior;
					wedge.Value = value;			
					wedge.Layer = this;
					wedge.Path = this.Path;

					if (isUseMinMax)
					{
						if ((minValue <= value) && (maxValue >= value)) scene.Add(wedge);
					}
					else
					{
						scene.Add(wedge);
					}

					// Counted even when the min/max range leaves the wedge out of the scene.
					sliceCount++;


					this.ChartCore.Environment[ "LABEL_RENDER_LOCATION" ] = Infragistics.UltraChart.Shared.Styles.LabelRenderLocation.ChartLayer;

					// The label angle passed is alpha+degree, which AddTextLabelsToScene halves
					// into the slice's middle angle.
					if (pieApp.Labels.Visible && pieApp.Labels.Format != SliceLabelStyle.None)
					{
						this.ChartCore.Environment[ DefaultConstants.ENV_ITEM_LABEL ] = data.GetRowLabel( row );
						this.ChartCore.Environment[ DefaultConstants.ENV_DATA_VALUE ] = value;
						wedge.Percent = this.ChartCore.Environment[ DefaultConstants.ENV_PERCENT_VALUE ] = percent;

						string label	= LabelFormatter.replaceKeywords( this.Core.Environment, pieApp.Labels.FormatString );

						if (isUseMinMax)
						{
							if ((minValue <= value) && (maxValue >= value))
							{
								AddTextLabelsToScene(scene,label,pieApp,centerPoint, radius, alpha + degree );
							}
						}
						else
						{
							AddTextLabelsToScene(scene,label ,pieApp,centerPoint, radius, alpha + degree );
						}              
					}                                 

					// Advances even for wedges the min/max range left out, so the gap they leave
					// stays empty.
					alpha = degree; 
				}

			}

            // Add the others slice.
            if (othersCumulativeTotal > 0 && pieApp.OthersCategoryPercent > 0)
            {
                // The others slice always takes the last arc, whatever rows its values came from.
                percent = 100 * System.Math.Abs(othersCumulativeTotal) / totalV;

                // Same end-angle rule as regular slices, applied to the merged total.
                double degree = alpha + 180 * Axis.dataToAngleLinear(0, totalV, 0, System.Math.PI * 2, System.Math.Abs(othersCumulativeTotal)) / System.Math.PI;

                // Calculate the center position of the slice.
                Point centerPoint = new Point(center.X, center.Y);
                int radius = w;

                if (breakSomething)
                    radius = w - (int)(pieApp.BreakDistancePercentage * w / 100d);


                // Check for the "BreakAllSlices" property of the PieChart.
                if (pieApp.BreakAllSlices || pieApp.BreakOthersSlice)
                    centerPoint = Axis.angularToCartesianReverse(
                        center,
                        pieApp.BreakDistancePercentage,
                        (degree + alpha) * System.Math.PI / 360);

                Point midpoint = Axis.angularToCartesianReverse(
                    centerPoint,
                    (radius + (offset + 5)),
                    alpha + (degree) / 2);

				Vector3D pointC = new Vector3D();
				switch(Orientation)
				{
					case XSTACK:
					case YSTACK:
					case ZSTACK:
						pointC.x = centerPoint.X;
						pointC.y = centerPoint.Y;
						pointC.z = 0.0f;
						break;
				}

                // Make the others slice use the same color as the (n+1) series (if colorbyrow = true)
				System.Drawing.Color othersSliceColor;
                // With colour by row, the others slice takes the colour index one past the last
                // row; otherwise it uses the column count as the index. The outline colour comes
                // from the last merged row.
                if (this.ChartColorModel is SimpleColorModel && ((SimpleColorModel)this.ChartColorModel).GetColorByRow())
				{
					othersSliceColor = this.ChartColorModel.getFillColor( this.data.GetRowCount(), dataColumn, value );
				}
                else
				{
					// If colorbyRow is false, othersSliceColor is the othersSlice color.
					othersSliceColor = this.ChartColorModel.getFillColor( this.data.GetColumnCount(), dataColumn, value );
				}

                Wedge3D wedge = new Wedge3D(
                    pointC,
                    this.PieThickness,
                    this.Orientation,
                    (float)(alpha),
                    (float)(degree),
                    radius,
					othersSliceColor,
					othersSliceColor,
					this.ChartColorModel.getOutlineColor( lastOthersSlice, dataColumn, value ) );
				// Tags may not exist yet on a new wedge, so the table is created before adding to
				// it.
				if ( wedge.Tags == null)
					wedge.Tags = new Hashtable();

                // Stores a copy, so clearing or refilling othersArrayList on the next fill does
                // not change this wedge's list.
                wedge.Tags.Add("OthersList", new ArrayList(othersArrayList));

                wedge.Chart = ChartType.PieChart3D;

                // Row is set to the row count, one past the last real row, to set the others slice
                // apart from data rows.
                this.ChartCore.Environment[ "DATA_ROW" ] = 
                wedge.Row = rows;
                this.ChartCore.Environment[ "DATA_COLUMN" ] = 
                wedge.Column = dataColumn;
                this.ChartCore.Environment[ "ITEM_LABEL" ] = pieApp.OthersCategoryText;

				wedge.Caps = PCaps.Top | PCaps.Bottom | PCaps.Exterior;
                wedge.Value = othersCumulativeTotal;
                wedge.Layer = this;
                wedge.Path = this.Path;
                if (isUseMinMax)
                {
                    if ((minValue <= othersCumulativeTotal) && (maxValue >= othersCumulativeTotal)) scene.Add(wedge);
                }
                else
                {
                    scene.Add(wedge);
                }

                sliceCount++;
                this.ChartCore.Environment[ "LABEL_RENDER_LOCATION" ] = Infragistics.UltraChart.Shared.Styles.LabelRenderLocation.ChartLayer;

                if (pieApp.Labels.Visible && pieApp.Labels.Format != SliceLabelStyle.None)
                {
                    this.ChartCore.Environment[ DefaultConstants.ENV_ITEM_LABEL ] = pieApp.OthersCategoryText;
                    this.ChartCore.Environment[ DefaultConstants.ENV_DATA_VALUE ] = othersCumulativeTotal;
                    wedge.Percent = this.ChartCore.Environment[ DefaultConstants.ENV_PERCENT_VALUE ] = percent;

                    string strOthers = LabelFormatter.replaceKeywords( this.Core.Environment, pieApp.Labels.FormatString );

                    // An empty formatted label falls back to a resource string.
                    if (strOthers.Length < 1)
                        strOthers = SR.GetString("SR_1019");

                    if (isUseMinMax)
                    {
                        if ((minValue <= othersCumulativeTotal) && (maxValue >= othersCumulativeTotal))
                            AddTextLabelsToScene(scene, strOthers, pieApp, centerPoint, radius, alpha + degree);
                    }
                    else
                    {
                        AddTextLabelsToScene(scene, strOthers, pieApp, centerPoint, radius, alpha + degree);
                    }
                }

                alpha = (degree);
            }


            // The bounding-box epoch goes last, after all wedges and labels on this path.
            Epoch doughnut = Epoch.CalculateBB();
			doughnut.Path = Path;
			scene.Add(doughnut);
		}
		#region RadianToDegree	
		/// <summary>
		/// Converts to degrees and wraps into [0, 360]; e.g. -π/2 gives 270, 5π gives 900 then 180,
		/// and 4π gives 360 rather than 0.
		/// </summary>
		public double RadianToDegree(double theta)
		{
			double degree = theta*180/System.Math.PI;

			while (degree > 360)
				degree -= 360;

			while (degree < 0)
				degree += 360;

			return degree;
		}
		#endregion
		#region DegreeToRadian	
		/// <summary>
		/// Unlike RadianToDegree, no wrapping is applied.
		/// </summary>
		public double DegreeToRadian(double degree)
		{
			return degree/180*System.Math.PI;
		}
		#endregion

		/// <summary>
		/// theta is in doubled degrees: callers pass start plus end angle, and theta*π/360 turns
		/// that sum into the middle angle in radians.
		/// </summary>
		protected void AddTextLabelsToScene(SceneGraph scene, string labelStr,PieChartAppearance pieApp,Point center, int radius, double theta)
		{
			SizeF size = Platform.GetStringSizePixels(labelStr, pieApp.Labels.Font);

			// The measured size grows by 2 pixels on each axis as padding.
			size.Width += 2;
			size.Height += 2;

			// Half the diagonal of the padded label, used so the label centre sits far enough out
			// that its box clears the pie edge.
			int hypot = (int) Math.Sqrt((size.Width/2d)*(size.Width/2d)+(size.Height/2)*(size.Height/2));

			int spacer = 10;
			// The label centre lies radius + 10 + hypot + 30 from the slice centre along the
			// middle angle.
			Point pt = Axis.angularToCartesianReverse(center, radius + spacer + hypot + 30, (theta*Math.PI/360));
			Rectangle noc = new Rectangle(new Point((int)(pt.X-size.Width), (int)(pt.Y-size.Height) ),size.ToSize());

			LabelStyle style = new LabelStyle();

			style.Font = pieApp.Labels.Font;
			style.FontColor = pieApp.Labels.FontColor;
			style.HorizontalAlign = StringAlignment.Center;
			style.VerticalAlign = StringAlignment.Center;

			Vector3D pointC = new Vector3D((float)pt.X,(float)pt.Y,0);
			Text3D label = new Text3D(pointC, labelStr, style);

			if (pieApp.Labels.LeaderLinesVisible)
			{
				// The leader line runs from half the radius to radius + 10 + hypot, ending 30
				// pixels short of the label centre, at z = 1.
				Point point = Axis.angularToCartesianReverse(center, radius/2 , (theta*Math.PI/360));
				Point pointE = Axis.angularToCartesianReverse(center, radius +spacer + hypot, (theta*Math.PI/360));

				LineStyle lstyle3d = new LineStyle();
				lstyle3d.DrawStyle = pieApp.Labels.LeaderDrawStyle;
				lstyle3d.EndStyle = pieApp.Labels.LeaderEndStyle;

				Vector3D pointS1 = new Vector3D((float)point.X,(float)point.Y,1.0f); 
				Vector3D pointS2 = new Vector3D((float)pointE.X,(float)pointE.Y,1.0f);

				Line3D leaderLine = new Line3D(pointS1,pointS2,lstyle3d);
				leaderLine.PE.StrokeWidth = pieApp.Labels.LeaderLineThickness;
				leaderLine.Path = this.Path;
				scene.Add(leaderLine);
			}

			// The envelope is built with an empty rectangle; only its stroke and fill settings are
			// set here.
			Box envelope = new Box(new Rectangle(0,0,0,0),new LineStyle(LineCapStyle.NoAnchor,LineCapStyle.NoAnchor,pieApp.Labels.BorderDrawStyle));
			envelope.PE.StrokeWidth = pieApp.Labels.BorderThickness;
			envelope.PE.Fill = pieApp.Labels.FillColor;
			envelope.PE.FillOpacity = pieApp.Labels.FillColor.A;//For fill color faded.
			// Use alpha channel since user can set alpha.
			if (pieApp.Labels.BorderThickness == 0)
			{
				// With no border thickness, the stroke takes the fill colour and alpha, so the
				// outline matches the fill.
				envelope.PE.Stroke = pieApp.Labels.FillColor;
				envelope.PE.StrokeOpacity = pieApp.Labels.FillColor.A;
			}
			else
			{
				envelope.PE.Stroke = pieApp.Labels.BorderColor;
				envelope.PE.StrokeOpacity = pieApp.Labels.BorderColor.A;
			}

			label.Envelope = envelope;
			label.Path = this.Path;
			scene.Add(label);
		}

		/// <summary>
		/// -1 after SetData until the next fill; 0 after a fill with a zero total.
		/// </summary>
		public int GetSliceCount()
		{
				return sliceCount;
		}

		/// <summary>
		/// Absolute total of the rows merged into others during the last fill.
		/// </summary>
		public double GetOthersValue()
		{
			return this.othersCumulativeTotal;
		}

        public override string GetDataInvalidMessage()
        {
            return SR.GetString("SR_1006");
        }



    
		
		/// <summary>
		/// Returns the live list, which the next fill clears and refills, unlike the copy stored in
		/// the wedge's tags.
		/// </summary>
		public System.Collections.ArrayList GetOthersListValue()
		{
			return this.othersArrayList;
		}
	}
}
