/*
 * Turns rendered chart primitives into CIMShape entries of a CIMMap. The device overload keeps
 * each segment whose dictionary entry is a hit-testable Primitive and makes a polygon from the
 * segment's hull. It then sorts the segment indices by z depth with qs and adds the shapes in an
 * order set by is3DChart. The scene overload walks a SceneGraph, updating clip state through Draw
 * for each GraphicsContext. It maps boxes, ellipses, polygons, wedges, and the hit-testable points
 * of point sets and polylines into rect, circle, polygon or wedge shapes. Both overloads can add
 * accessibility attributes by writing the primitive's row, column, chart and value into the core
 * Environment and expanding the Section 508 format strings.
 */
using System;
using System.Drawing;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Collections;

using Infragistics.UltraChart.Core;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Core.Util;
using Infragistics.UltraChart.Shared;
using Infragistics.UltraChart.Shared.Events;
using Infragistics.UltraChart.Shared.Styles;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Resources.Appearance;

using Infragistics.UltraChart.Render.ActiveImage;


namespace Infragistics.UltraChart.Render.ActiveImage
{
	/// <summary>
	/// ActiveImageRender 
	/// </summary>
	public class ActiveImageRender
	{
		/// <summary>
		/// These arrays are parallel and indexed by segment number. qs reorders findex, which holds
		/// segment numbers, by zdepth, while zdepth and shapes keep their original positions.
		/// </summary>
		private float[]		zdepth;
		private int[]		findex;
		private object[]	shapes;


		private IChartComponent	_Component;
		private ChartCore		_Core;

		public ActiveImageRender(Infragistics.UltraChart.Resources.IChartComponent component,
								 Infragistics.UltraChart.Core.ChartCore			   core)
		{
			this._Component = component;
			this._Core		= core;
		}

		/// <summary>
		/// Clip state is set by Draw and read only for boxes. It persists between calls on the same
		/// instance.
		/// </summary>
		private Rectangle	clipRect;
		private bool		useClip;

		public void Draw(Infragistics.UltraChart.Core.Primitives.GraphicsContext gc)
		{
			// A reset turns clipping off, but a non-empty clip bound on the same context turns it
			// back on.
			if(gc.GetResetClip())
			{
				this.useClip = false;
			}

			Rectangle r = gc.GetClipBounds();
			if(r.Width > 0 && r.Height > 0)
			{
				this.clipRect = r;
				this.useClip = true;
			}
		}

		public void RenderChart(FENNEBEXDevice3D device, CIMMap map, bool is3DChart, bool is508Compliant)
		{
			if(device == null || device.segments == null || device.segments.Length <= 0) return;

			// first fill our arrays.
			this.zdepth = new float[device.segments.Length];
			this.findex = new int[device.segments.Length];
			this.shapes	= new object[device.segments.Length];

			Section508WebAppearance sapp =
				(Section508WebAppearance)this._Component.GetChartAppearance(ChartAppearanceTypes.Section508);
			#region Build Arrays

			for(int i = 0; i < device.segments.Length; i++)
			{
				object element = device.segments[i];
				Segment seg	   = (Segment)element;
				if(seg == null) continue;

				this.zdepth[i] = seg.zValue;
				this.findex[i] = i;
				this.shapes[i]	= null;
				// A DictEntry of 0 is skipped, as is any entry outside the dictionary.
				if(seg.DictEntry > 0 && seg.DictEntry < device.dictionary.Length)
				{
					object o = device.dictionary[seg.DictEntry];
					
					if(o is Primitive && (((Primitive)o).Caps & Primitive.MouseCaps.HitTest) > 0)
					{
						string layerid		   = ((Primitive)o).Layer.LayerID;
						PointF[] hull		   = device.getHull(seg);
						// With no hull, the segment keeps a null shape and adds nothing to the
						// map.
						if(hull == null)continue;
						// Coordinates are interleaved as x,y pairs with fractions dropped by the
						// int cast. For example, hull points (10.7, 20.2) and (30, 40) give {10,
						// 20, 30, 40}.
						int[] coords		   = new int[hull.Length * 2];
						for(int q = 0; q < hull.Length * 2; q += 2)
						{
							coords[q]	 = (int)hull[q/2].X;
							coords[q+1]  = (int)hull[q/2].Y;
						}
						CIMShape shape		   = new CIMShape(CIMShape.POLY);
						shape.setCoords(coords);
						shape.LayerID	   = layerid;
						shape.row		   = ((Primitive)o).Row;
						shape.column	   = ((Primitive)o).Column;
						shape.Value		   = (Primitive)o;

						Primitive primitive	 = (Primitive)o;
						string titleFormant  = sapp.ChartItems.TitleFormatString;
						string longDescFormat= sapp.ChartItems.LongDescUrl;

						if(is508Compliant)
						{
							// These Environment entries are overwritten for each shape and keep
							// the last shape's values after the method returns.
							this._Core.Environment["DATA_ROW"]			 = primitive.Row;
							this._Core.Environment["DATA_COLUMN"]		 = primitive.Column;
							this._Core.Environment["CHART"]				 = primitive.Chart;
							this._Core.Environment["DATA_VALUE"]		 = primitive.Value;

							titleFormant	  = LabelFormatter.replaceKeywords(this._Core.Environment, titleFormant);
							longDescFormat	  = LabelFormatter.replaceKeywords(this._Core.Environment, longDescFormat);

							if(titleFormant.Length > 0)
							{
								shape.setAttribute("title", titleFormant);
							}
							if(longDescFormat.Length > 0)
							{
								shape.setAttribute("longdesc", longDescFormat);
							}
						}			
						this.shapes[i]	   = shape;
					}
				}
			}

			#endregion

			// now quicksort these arrays.
			qs(0, device.segments.Length - 1);

			// copy our shapes to the input Array
			// NOTE: last rendered will be on top.
			int spaces = 0, length = 0, incr = 0;
			// qs sorts indices by descending z. A 3D chart therefore adds shapes from the largest
			// z to the smallest, while a 2D chart walks the order backwards and adds the smallest
			// z first.
			if(is3DChart)
			{
				spaces  = 0;
				length	= device.segments.Length;
				incr	= 1;
			}
			else
			{
				spaces  = (device.segments.Length - 1);
				length	= -1;
				incr	= -1;
			}

			// The loop stops when i equals length. In the 2D case length is -1, so index 0 is the
			// last visited. For example, with 3 segments, i takes the values 2, 1 and 0.
			for(int i = spaces; i != length; i += incr)
			{
				int index = this.findex[i];			// since we're in z-order, use index to find correct shape.
				if(this.shapes[index] != null)
				{
					map.Add(this.shapes[index]);
				}
			}
			// For a 3D pie, the z order is discarded. Shapes are sorted by primitive value and
			// then reversed, so the largest value comes first.
			if(this._Core.ChartType == ChartType.PieChart3D)
			{
				map.Sort(new CIMShapeComparer());
				map.Reverse();
			}
		}

		/// <summary>
		/// Quicksort over findex between positions left and right, ordering segment numbers by
		/// descending zdepth. For example, zdepth {1, 3, 2} leaves findex as {1, 2, 0}.
		/// </summary>
		private void qs(int left, int right)
		{
			int i			 = left;
			int j			 = right;
			// The pivot is the segment number at the middle position, and its depth is the
			// comparison key.
			Int32 x			 = this.findex[(left + right) / 2];
			float vx		 = this.zdepth[x];

			while(i <= j)
			{
				// The i < right and j > left limits keep both scans inside the subrange when many
				// depths equal the pivot.
				while((this.zdepth[findex[i]] > vx) && i < right)
				{
					i++;
				}
				while ( (vx > this.zdepth[findex[j]]) && j > left)
				{
					j--;
				}
				if(i <= j)
				{
					Int32 tmp = this.findex[i];
					this.findex[i] = this.findex[j];
					this.findex[j] = tmp;
					i++;
					j--;
				}
			}
			if ( left < j )
				this.qs( left, j );
			if (i < right )
				this.qs(i, right);
		}

		/// <summary>
		/// The map receives shapes in scene order, and a primitive is considered only if it has
		/// IMAPMouse caps.
		/// </summary>
		public void RenderChart(SceneGraph		 scene, 
								CIMMap			 map, 
								bool			 is3DChart, 
								bool			 is508Compliant)
		{
			if(scene == null) return;


			IEnumerator enumerator		= scene.GetEnumerator();
			enumerator.Reset();

			Primitive	o;

			Section508WebAppearance sapp =
				(Section508WebAppearance)this._Component.GetChartAppearance(ChartAppearanceTypes.Section508);

			for(int i = 0; i < scene.Count; i++)
			{
				o	 = scene[i];

				// A GraphicsContext updates the clip state and is then checked for mouse caps like
				// any other primitive.
				if(o is GraphicsContext)
				{
					this.Draw((GraphicsContext)o);
				}

				if(((o.Caps & Primitive.MouseCaps.IMAPMouse) > 0))
				{
					#region Extract Caption/LongDesc
					Primitive primitive	 = o;

					string titleFormant  = sapp.ChartItems.TitleFormatString;
					string longDescFormat= sapp.ChartItems.LongDescUrl;
					string altTextFormat = sapp.ChartItems.AltTextFormatString;

					// The format strings are expanded for every mapped primitive, but they are
					// applied only when is508Compliant is true.
					this._Core.Environment["DATA_ROW"]			 = primitive.Row;
					this._Core.Environment["DATA_COLUMN"]		 = primitive.Column;
					this._Core.Environment["CHART"]				 = primitive.Chart;
					this._Core.Environment["DATA_VALUE"]		 = primitive.Value;

					titleFormant	  = LabelFormatter.replaceKeywords(this._Core.Environment, titleFormant);
					longDescFormat	  = LabelFormatter.replaceKeywords(this._Core.Environment, longDescFormat);
					altTextFormat	  = LabelFormatter.replaceKeywords(this._Core.Environment, altTextFormat);
					#endregion
					string		 layerid = o.Layer.LayerID;
				
					if(o is Box)
					{
						CIMShape shape		 = new CIMShape(CIMShape.RECT);
						Box		 b			 = (Box)o;

						shape.LayerID		 = layerid;
						// Coordinates are written as left, top, right, bottom. For example, X=10,
						// Y=20, W=30, H=5 gives {10, 20, 40, 25}. When the rectangle does not
						// overlap the clip bounds, the intersection is empty.
						Rectangle	 r		 = b.rect;
						if(this.useClip)
						{
							r = Rectangle.Intersect(this.clipRect, r);
						}
						shape.setCoords(
							new int[] { r.X, r.Y, r.X + r.Width, r.Y + r.Height });
						shape.row			 = b.Row;
						shape.column		 = b.Column;
						shape.Value			 = o;
						
						if(is508Compliant)
						{
							if(titleFormant.Length > 0)
							{
								shape.setAttribute("title", titleFormant);
							}
							if(longDescFormat.Length > 0)
							{
								shape.setAttribute("longdesc", longDescFormat);
							}
							if(altTextFormat.Length > 0)
							{
								shape.setAttribute("alt", altTextFormat);
							}
						}

						map.Add(shape);
						

					}
					else if(o is Ellipse)
					{
						CIMShape shape		 = new CIMShape(CIMShape.CIRCLE); // ellipses are only rasterized circles.
						Ellipse  e			 = (Ellipse)o;

						shape.LayerID		 = layerid;
						// Coordinates are the center p1 + p2/2 and the radius p2.X/2, using
						// integer division. For example, p1 (10,10) and p2 (20,20) give {20, 20,
						// 10}.
						shape.setCoords(
							new int[] {
										  e.p1.X + e.p2.X/2,
										  e.p1.Y + e.p2.Y/2,
										  e.p2.X/2
									  });

						shape.row			 = e.Row;
						shape.column		 = e.Column;
						shape.Value			 = o;
						if(is508Compliant)
						{
							if(titleFormant.Length > 0)
							{
								shape.setAttribute("title", titleFormant);
							}
							if(longDescFormat.Length > 0)
							{
								shape.setAttribute("longdesc", longDescFormat);
							}
							if(altTextFormat.Length > 0)
							{
								shape.setAttribute("alt", altTextFormat);
							}
						}

						map.Add(shape);
					}
					// This test is not chained to the Box and Ellipse tests, so it also runs for
					// those types. The Wedge, PointSet and Polyline branches are reached only when
					// it fails.
					if(o is Polygon)
					{
						Polygon poly		 = (Polygon)o;
						CIMShape shape		 = new CIMShape(poly);						
						shape.row			 = poly.Row;
						shape.LayerID		 = layerid;
						shape.column		 = poly.Column;
						shape.Value			 = o;
						if(is508Compliant)
						{
							if(titleFormant.Length > 0)
							{
								shape.setAttribute("title", titleFormant);
							}
							if(longDescFormat.Length > 0)
							{
								shape.setAttribute("longdesc", longDescFormat);
							}
							if(altTextFormat.Length > 0)
							{
								shape.setAttribute("alt", altTextFormat);
							}
						}
						map.Add(shape);
					}
					else if(o is Wedge)
					{
						Wedge poly			 = (Wedge)o;
						// The arguments are the center, the outer radius twice, the inner radius
						// twice, the start angle and the sweep angle.
						CIMShape shape		 = new CIMShape(poly.Center.X, poly.Center.Y, 
							poly.Radius, poly.Radius, 
							poly.RadiusInner, poly.RadiusInner,
							poly.startAngle, poly.angleSweep);
						shape.LayerID		 = layerid;
						shape.row			 = poly.Row;
						shape.column		 = poly.Column;
						shape.Value			 = o;
						if(is508Compliant)
						{
							if(titleFormant.Length > 0)
							{
								shape.setAttribute("title", titleFormant);
							}
							if(longDescFormat.Length > 0)
							{
								shape.setAttribute("longdesc", longDescFormat);
							}
							if(altTextFormat.Length > 0)
							{
								shape.setAttribute("alt", altTextFormat);
							}
						}
						map.Add(shape);
					}
					else if(o is PointSet)
					{
						PointSet set		 = o as PointSet;
						// Each non-null, hit-testable point becomes a circle at its position with
						// its hitTestRadius. The text attributes come from the strings expanded
						// for the whole set, not from the individual point.
						for(int j = 0; j < set.points.GetLength(0); j++)
						{
							if(set.points[j] != null && (set.points[j].Caps & Primitive.MouseCaps.HitTest) > 0)
							{
								CIMShape shape		 = new CIMShape(CIMShape.CIRCLE);

								shape.setCoords(
									new int[] { set.points[j].point.X, set.points[j].point.Y, set.points[j].hitTestRadius });
								shape.LayerID		 = layerid;
								shape.row			 = set.points[j].Row;
								shape.column		 = set.points[j].Column;
								shape.Value			 = set.points[j];
								if(is508Compliant)
								{
									if(titleFormant.Length > 0)
									{
										shape.setAttribute("title", titleFormant);
									}
									if(longDescFormat.Length > 0)
									{
										shape.setAttribute("longdesc", longDescFormat);
									}
									if(altTextFormat.Length > 0)
									{
										shape.setAttribute("alt", altTextFormat);
									}
								}
								map.Add(shape);
							}
						}
					}
					else if(o is Polyline)
					{
						Polyline line		 = o as Polyline;
						// Each non-null, hit-testable polyline point becomes a circle in the same
						// way as a PointSet point, using the line's shared text attributes.
						for(int j = 0; j < line.points.Length; j++)
						{
							if(line.points[j] != null && (line.points[j].Caps & Primitive.MouseCaps.HitTest) > 0)
							{
								CIMShape shape		 = new CIMShape(CIMShape.CIRCLE);

								shape.setCoords(
									new int[] { line.points[j].point.X, line.points[j].point.Y, line.points[j].hitTestRadius });
								shape.row			 = line.points[j].Row;
								shape.column		 = line.points[j].Column;
								shape.Value			 = line.points[j];
								shape.LayerID		 = layerid;
								if(is508Compliant)
								{
									if(titleFormant.Length > 0)
									{
										shape.setAttribute("title", titleFormant);
									}
									if(longDescFormat.Length > 0)
									{
										shape.setAttribute("longdesc", longDescFormat);
									}
									if(altTextFormat.Length > 0)
									{
										shape.setAttribute("alt", altTextFormat);
									}
								}
								map.Add(shape);
							}
						}
					}
				}
			}
		}
	}
}
