/*
 * Renders a 3D chart scene held as a flat instruction stream. Download copies the
 * opcode-and-operand program, its dictionary of referenced objects and its hit-test segments from
 * a FENNEBEXGraphics3D. Paint then builds one matrix from the bounding box, WorldTransform and the
 * View3D appearance, has Transform rewrite the stream's coordinates in place, has Z_Sort give each
 * instruction a depth and an order, and replays the instructions in that order through a
 * GraphicsImage or its SVG or Flash form. HitTest and ReverseHitTest build convex hulls from the
 * coordinates the program currently holds, so they reflect screen positions only after Paint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Resources;

namespace Infragistics.UltraChart.Render
{
	/// <summary>
	/// Device.
	/// </summary>
	public class FENNEBEXDevice3D
	{
		#region Variables
		/// <summary>
		/// Composite matrix, rebuilt at every Paint; Transform applies it to the program's
		/// coordinates.
		/// </summary>
		Core.Util.Matrix3D		internalTransformation = new Core.Util.Matrix3D();
		/// <summary>
		/// When set, DrawFace outlines faces in black and fills nothing; it takes precedence over
		/// FaceCulling.
		/// </summary>
		public bool			WireFrame = false;
		/// <summary>
		/// True draws faces through their DrawOFF group, sorted within that group; false draws each
		/// DrawFace3D instruction at its own place in the global order.
		/// </summary>
		public bool			ObjectWise  = true;
		/// <summary>
		/// When set and WireFrame is not, DrawFace skips faces whose projected winding gives a
		/// negative area.
		/// </summary>
		public bool			FaceCulling = true ;

		/// <summary>
		/// Each instruction is an InstructionSet opcode followed by its operands (floats, counts,
		/// dictionary indexes); coordinates are x, y, z triples that Transform overwrites in place.
		/// programClone is a shallow copy taken at Download.
		/// </summary>
		private object[]		program, programClone;
		/// <summary>
		/// dictionary holds the objects that operand indexes point at (primitives, faces, colours);
		/// segments holds Segment entries whose Points are program offsets used for hit testing.
		/// </summary>
		public object[]			dictionary, segments;
		/// <summary>
		/// One depth per instruction, indexed by instruction number rather than by program offset.
		/// </summary>
		private float[]			zdepth;
		/// <summary>
		/// findex[k] is the number of the instruction drawn k-th. Download zero-fills it, which is
		/// already the right order when there is a single instruction.
		/// </summary>
		private int[]			findex		= null;
		//					used for sorting
		private int[]			InstructionPointer	= null;
		//					used to get at the actual instruction
		//					after the program has been sorted! This
		//					prevents sorting or moving the instructions
		private int 			TotalInstructions	= 0;

		/// <summary>
		/// Target area; the projection centres the scene on its middle, which is (210, 210) for the
		/// default 10, 10, 400, 400.
		/// </summary>
		public System.Drawing.Rectangle	bounds  = new Rectangle(10, 10, 400, 400);
		/// <summary>
		/// Checked by Transform, which returns at once when it is set; init clears it.
		/// </summary>
		private bool		transformed	= false;

		/// <summary>
		/// Bounding box of the Vector3D coordinates, filled by FindBB. When Paint is called with
		/// calculateBB false, the values from the last FindBB, or the field defaults of zero, are
		/// reused.
		/// </summary>
		float				xmin, xmax, 
							ymin, ymax, 
							zmin, zmax;

		/// <summary>
		/// World transform supplied through WorldTransform; the constructor sets it to the unit
		/// matrix.
		/// </summary>
		private Core.Util.Matrix3D	transform = new Core.Util.Matrix3D();
		/// <summary>
		/// Two-dimensional renderer used for Text3D labels, point sets and gravity boxes; it must
		/// be assigned before Paint meets those instructions.
		/// </summary>
		public FENNEBEXGraphics2D Graphics2D;

		/// <summary>
		/// When non-null, Paint draws through GraphicsSvg and brackets each instruction with
		/// SetPrimitiveValues and ClosePrimitiveValues.
		/// </summary>
		SvgContainer    svgContainer    = null;

        #region SvgContainer
        internal SvgContainer SvgContainer
        {
            get
            {
                return svgContainer;
            }
            set
            {
                svgContainer = value;
            }
        }
        #endregion //SvgContainer


		/// <summary>
		/// Plays the same role as svgContainer, for GraphicsFlash.
		/// </summary>
		FlashContainer  flashContainer = null;

        #region FlashContainer
        internal FlashContainer FlashContainer
        {
            get
            {
                return flashContainer;
            }
            set
            {
                flashContainer = value;
            }
        }
        #endregion //FlashContainer


		/// <summary>
		/// Hull of the last segment HitTest examined.
		/// </summary>
		PointF[] hull = null;
		/// <summary>
		/// Hull of the segment last found by HitTest; a miss leaves the previous value in place.
		/// </summary>
		public PointF[] hilightHull = null;

		// We need readonly reference to IChartComponent
		// to access 3DViewAppearance
		IChartComponent component = null;

		/// <summary>
		/// Fetched from component at the start of every Paint, so rotation and scale changes show
		/// on the next paint.
		/// </summary>
		View3DAppearance	viewApp;

		#endregion

		#region Public Interface

		/// <summary>
		/// Keeps the component for later View3D lookups and sets the world transform to the unit
		/// matrix.
		/// </summary>
		public FENNEBEXDevice3D( IChartComponent component )
		{
			this.component = component;
			transform.unit();
		}

		/// <summary>
		/// Returns the dictionary primitive of the segment whose hull contains p, choosing the
		/// lowest zValue among those that do. It returns null when segments is null or no hull
		/// contains p. getHull refreshes each segment's zValue to the largest z of its points, so
		/// the comparison uses the current program coordinates.
		/// </summary>
		public Core.Primitives.PrimitiveShape HitTest(Point p)
		{
			Core.Primitives.PrimitiveShape primShape = null;
			if ( segments != null)
			{
				Segment seg;
				System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
				float maxZ = float.MaxValue;
				for ( int i = 0; i < segments.Length; i++ )
				{
					seg = (Segment)segments[i];
					if ( seg != null)
					{
						PointF[] hullPoints = getHull ( seg );
						hull = hullPoints;
							
						if (hull != null)
						{
							// One path is reused per segment; if AddPolygon throws, the path stays
							// empty, IsVisible is false and that segment is skipped.
							gp.Reset();
							try
							{
								gp.AddPolygon(hull);
							}
							catch
							{
							}
							// Starting maxZ at float.MaxValue lets the first containing segment
							// win; a later one replaces it only with a strictly smaller zValue.
							if ( gp.IsVisible ( p ) && seg.zValue < maxZ )
							{
								maxZ = seg.zValue;
								hilightHull = hull;
								primShape = (Core.Primitives.PrimitiveShape) dictionary[ seg.DictEntry ];
							}
						}
					}
				}
			}
			return primShape;
		}
		/// <summary>
		/// Drops all downloaded state and resets the composite matrix and counters; Download must
		/// follow before Paint or hit testing.
		/// </summary>
		public void init()
		{
			program 		= null;
			programClone	= null;
			dictionary		= null;
			segments	 	= null;
			zdepth			= null;
			findex			= null;
			InstructionPointer	= null;

			internalTransformation = new Core.Util.Matrix3D();	// unit
			TotalInstructions 		= 0; 
			transformed				= false;
		}
		/// <summary>
		/// Takes snapshots of the graphics object's program, dictionary and segments. It sizes the
		/// per-instruction work arrays to TotalInstructions, which counts instructions (opcodes),
		/// not program slots.
		/// </summary>
		public void Download( FENNEBEXGraphics3D graphics )
		{
			program = graphics.program.ToArray();

			dictionary = graphics.dictionary.ToArray();
			segments   = graphics.segments.ToArray();
			TotalInstructions	= graphics.TotalInstructions;

			programClone		= (object[]) program.Clone();
			zdepth				= new float[ TotalInstructions ];
			findex 				= new  int[ TotalInstructions ];
			InstructionPointer	= new int[ TotalInstructions ];
		}

		/// <summary>
		/// Quicksort over findex[left..right] by zdepth, descending. The middle entry's depth is
		/// the pivot, and the two scans swap entries until i and j cross. For example, depths {1,
		/// 5, 3} with findex {0, 1, 2} end as findex {1, 2, 0}.
		/// </summary>
		private void qs(int left,int right)
		{
			{
				int  i, j;
				float x;
				int temp;
	
				x = zdepth[ findex[ (left + right) / 2] ];
	
				for ( i = left, j = right; i <= j; )						
				{
					while ( zdepth[findex[ i ]] > x && i < right) 
						++i;
	
					while( x > zdepth[findex[ j ]] && j > left) 
						--j;
	
					if (i <= j)
					{
						temp		= findex[ i ];
						findex[ i ]	= findex[ j ];
						findex[ j ]	= temp;
						++i;
						--j;
					}
				}
				if ( left < j) 
					qs (left, j);
				if ( i < right ) 
					qs (i, right);
			}
		}


		/// <summary>
		/// Scans every program slot for a Vector3D opcode and widens the box with the three floats
		/// after it; no other instruction counts. With no Vector3D at all the extremes stay at
		/// float.MaxValue and float.MinValue, whose sum is zero, so Paint's centroid becomes the
		/// origin.
		/// </summary>
		private void FindBB()
		{
			xmax = float.MinValue;
			ymax = float.MinValue;
			zmax = float.MinValue;
			xmin = float.MaxValue;
			ymin = float.MaxValue;
			zmin = float.MaxValue;

			{
				InstructionSet  i;

				// Counts, indexes and coordinates are boxed ints, floats or arrays, so only real
				// opcodes pass the InstructionSet test. A matched Vector3D skips its three
				// operands.
				for ( int PC = 0; PC < program.Length; PC++ )
				{
					if ( program[PC] is InstructionSet )
					{
						i = (InstructionSet)program[PC];

						switch ( i )
						{
							case InstructionSet.Vector3D:
							{
								float	X, Y, Z;
							
								// fetch
								X = (float)program[PC+1];
								Y = (float)program[PC+2];
								Z = (float)program[PC+3];
								PC += 3;

								// Do the BB algorithms
								if ( X < xmin )
									xmin = X;
								if ( X > xmax )
									xmax = X;

								if ( Y < ymin )
									ymin = Y;
								if ( Y > ymax )
									ymax = Y;

								if ( Z < zmin )
									zmin = Z;
								if ( Z > zmax )
									zmax = Z;

								break;
							}

						}
					}
				}
			}
		}

		/// <summary>
		/// Walks the program one instruction at a time, records each instruction's offset in
		/// InstructionPointer and passes its coordinates through internalTransformation,
		/// overwriting them in program. Every case must leave PC on the instruction's last slot,
		/// because the loop's PC++ then reaches the next opcode; a wrong step throws off every
		/// later instruction.
		/// </summary>
		private void Transform()
		{
			// exit if we already have
			if ( transformed) return;

			{
				InstructionSet i;

				for ( int j = 0 ,PC = 0; j < TotalInstructions; PC++, j++ )
				{
					i = (InstructionSet)program[PC];

					InstructionPointer[j] = PC;

					switch ( i )
					{
						// DeviceLine layout is opcode, x, y, z, x1, y1, z1, dictionary index (8
						// slots); both endpoints are transformed and PC ends on the index.
						case	InstructionSet.DeviceLine:
							internalTransformation.transform( program, ++PC, 2);
							PC += 5;
							PC++;
							break;

						// FillSphere layout is opcode, x, y, z, radius, dictionary index (6
						// slots); the radius is scaled through the matrix's scalar overload.
						case	InstructionSet.FillSphere:
							internalTransformation.transform( program, ++PC);
							PC += 2;
							PC++;
							program[PC] = internalTransformation.transform( (float)program[PC] );
							PC++;
							break;

						// DeviceSphere layout is opcode, x, y, z, radius (5 slots), with no
						// dictionary entry.
						case	InstructionSet.DeviceSphere:
							internalTransformation.transform( program, ++PC);
							PC += 2;
							PC++;
							program[PC] = internalTransformation.transform( (float)program[PC] );
							
							break;
						
						// DeviceLabel and DrawGravityBox share the layout opcode, x, y, z,
						// dictionary index (5 slots); only the point is transformed.
						case	InstructionSet.DeviceLabel:
							internalTransformation.transform( program, ++PC);
							PC += 2;
							PC++;

							break;

						case	InstructionSet.DrawGravityBox:
							internalTransformation.transform( program, ++PC );
							PC += 2;
							PC++;

							break;

						// Layout is opcode, count, then count triples (2 + 3·count slots, so 14
						// for count 4), with no trailing index; the PC-- lands on the last
						// coordinate. FillPolygon3D, DrawPolyline and DrawPointSet put one
						// dictionary index after the triples, so they leave out that decrement.
						case	InstructionSet.DrawPolygon3D:
						{
							int	count;

							count = (int) program[++PC];
							internalTransformation.transform( program, ++PC, count );
							PC += 3 * count;
							PC--;
							break;
						}
						case	InstructionSet.FillPolygon3D:
						{
							int	count;

							count = (int) program[++PC];
							internalTransformation.transform( program, ++PC, count );
							PC += 3 * count;

							break;
						}
						case	InstructionSet.DrawPolyline:
						{
							int	count;

							count = (int) program[++PC];
							internalTransformation.transform( program, ++PC, count );
							PC += 3 * count;

							break;
						}
						case	InstructionSet.DrawPointSet:
						{
							int	count;

							count = (int) program[++PC];
							internalTransformation.transform( program, ++PC, count );
							PC += 3 * count;

							break;
						}
						// Vector3D layout is opcode, x, y, z (4 slots). These are the only
						// coordinates FindBB measures.
						case InstructionSet.Vector3D:
						{
							internalTransformation.transform( program, ++PC );
							float	X, Y;
							
							// fetch
							X = (float)program[PC];
							Y = (float)program[PC+1];
							PC += 2;
							break;
						}
						// DrawFace3D layout is opcode, dictionary index (2 slots). The face's
						// vertices are program offsets of triples stored elsewhere in the stream,
						// so nothing is transformed here.
						case InstructionSet.DrawFace3D:
						{
							int index;
							Core.Primitives.Face f;

							index	= (int) program[++PC];
							f		= (Core.Primitives.Face) dictionary[ index ];

							// Shouldnt transform again if the object is shared.
							break;
						}
						// DrawOFF layout is opcode, count, an int[] of face instruction offsets,
						// and one more slot (4 slots); it holds no coordinates.
						case	InstructionSet.DrawOFF:
						{
							PC += 3;
							break;
						}


					}
				}
			}
		}

		/// <summary>
		/// Walks the program with the same per-opcode layouts as Transform and stores one depth per
		/// instruction in zdepth, then gets the drawing order into findex from GetSortedOrderFloat.
		/// Lines use z1, spheres, labels and boxes their z, the polygon kinds their largest vertex
		/// z, and faces the sum of their vertex z. maxZ is not reset per instruction, so Vector3D
		/// and DrawOFF take the previous instruction's depth, or float.MinValue when they come
		/// first.
		/// </summary>
		private void Z_Sort()
		{
			{
				InstructionSet i;
				int j = 0;
				float maxZ	= float.MinValue;
	
				// Each case leaves PC on the instruction's last slot; the ++PC at the bottom moves
				// to the next opcode.
				for ( int PC = 0; j < TotalInstructions; j++ )
				{
					i = (InstructionSet)program[PC];

					InstructionPointer[j] = PC;

					switch ( i )
					{
						case	InstructionSet.DeviceLine:
							++PC;
							PC += 5;
							maxZ = (float)program[PC];
							PC++;
							break;

						case InstructionSet.FillSphere:
						
							++PC;
							PC += 2;
							maxZ = (float)program[PC];
							PC++;
							PC++;
							break;

						case	InstructionSet.DeviceSphere:
							++PC;
							PC += 2;
							maxZ = (float)program[PC];
							PC++;
							// The radius slot was already scaled by Transform, so it is left as is.
							break;

						case InstructionSet.DeviceLabel:
							++PC;
							PC += 2;
							maxZ = (float)program[PC];
							++PC;
							break;

						case InstructionSet.DrawGravityBox:
							++PC;
							PC += 2;
							maxZ = (float)program[PC];
							PC++;
							break;

						case	InstructionSet.DrawPolygon3D:
						{
							int	count;
							count = (int) program[++PC];
							PC++;
							maxZ = float.MinValue;
							for ( int h = 0; h < count; h++ )
								if ( maxZ < (float)program[PC+h*3+2])
									maxZ = (float)program[PC+h*3+2];
							
							PC += 3*count;
							PC--;
							break;
						}
			
						case InstructionSet.FillPolygon3D:
						{
							int	count;

							count = (int) program[++PC];
							PC++;
							maxZ = float.MinValue;
							for ( int h = 0; h < count; h++ )
								if ( maxZ < (float)program[PC+h*3+2])
									maxZ = (float)program[PC+h*3+2];
							PC += 3 * count;

							break;
						}

						case InstructionSet.DrawPolyline:
						{
							int	count;

							count = (int) program[++PC];
							PC++;
							maxZ = float.MinValue;
							for ( int h = 0; h < count; h++ )
								if ( maxZ < (float)program[PC+h*3+2])
									maxZ = (float)program[PC+h*3+2];
							PC += 3 * count;

							break;
						}

						case InstructionSet.DrawPointSet:
						{
							int	count;
							count = (int) program[++PC];
							PC++;
							maxZ = float.MinValue;
							for ( int h = 0; h < count; h++ )
								if ( maxZ < (float)program[PC+h*3+2])
									maxZ = (float)program[PC+h*3+2];
							PC += 3 * count;

							break;
						}

					
						case InstructionSet.Vector3D:
							PC += 3;
							break;

						// Because the depth is a sum, it also grows with the vertex count: a
						// triangle at z 2 gives 6, while a quad at z 2 gives 8.
						case InstructionSet.DrawFace3D:
						{
							int index;
							Core.Primitives.Face f;
							PC++;
							index = (int) program[PC];
							f     = (Core.Primitives.Face) dictionary[ index ];
							maxZ  = float.MinValue;

							float zdepth =0;
							for ( int k = 0; k < f.index.Length; k++ )
							{
								index	= f.index [ k ];
								zdepth	+= (float)program[index+2];
							}
							maxZ = zdepth;
							break;
						}
						case	InstructionSet.DrawOFF:
						{
							PC+=3;
							break;
						}
					}
					++PC;
					zdepth[ j ] = maxZ;
				}
				// With zero or one instruction, findex keeps the zero-filled array from Download.
				if ( TotalInstructions > 1)
					findex = Resources.MiscFunctions.GetSortedOrderFloat ( zdepth );
			}
		}

		#region Not Used
		/// <summary>
		/// Sums GetFaceZ over the first count offsets of a DrawOFF's cell array, reading count at
		/// PC+1 and the array at PC+2.
		/// </summary>
		private float GetOFFZ ( int PC )
		{
			float zdepth = 0.0f;

			int		count;

			// Count
			count = (int) program[++PC];
					
			// Face array pointer
			int[] cells = (int[])program[++PC];

			{
				float temp;

				for ( int i =0; i < count; i++ )
				{
					temp = GetFaceZ(cells[i]);
					zdepth += temp;
				}					
			}

			return zdepth;
		}
		#endregion

		/// <summary>
		/// A new matrix takes effect at the next Paint, which multiplies it in after the recentring
		/// step.
		/// </summary>
		public Core.Util.Matrix3D WorldTransform 
		{
			get
			{
				return transform;
			}

			set
			{
				transform	= value;
			}
		}

		/// <summary>
		/// Builds the composite matrix, transforms and depth-sorts the program, then draws each
		/// instruction in findex order. Pass calculateBB true at least once after Download, since
		/// the recentring reads the bounding-box fields.
		/// </summary>
		public void Paint( System.Drawing.Graphics graphics, bool calculateBB )
		{
			GraphicsImage g = new GraphicsImage();
			g.Graphics = graphics;

			if ( svgContainer != null )
			{
				g = new GraphicsSvg();
				g.Graphics = graphics;
				((GraphicsSvg)g).SvgContainer =  svgContainer;
			}

			// Flash is checked after SVG, so it replaces the SVG renderer when both containers are
			// set.
			if ( flashContainer != null )
			{
				g = new GraphicsFlash();
				g.Graphics = graphics;
				((GraphicsFlash)g).FlashContainer =  flashContainer;
			}

			// Logical transforms!
			InstructionSet	i;
			float			x, y, x1, y1, size;
			int				j;

			// Drawing
			int				count, DictEntry;

			// P is shared across instructions. DeviceLine and DrawPolyline replace it, so later
			// DeviceSphere and DrawPolygon3D outlines use the last pen set in this Paint, or black
			// at 1 pixel if none was set.
			Pen		P		= new Pen(Color.Black,1 );
			Font	f		= new Font(FontFamily.GenericSerif, 8);
			Brush	brush	= new SolidBrush(Color.DarkSlateBlue);

			// The cast requires the component to return a View3DAppearance for View3D.
			viewApp = (View3DAppearance)component.GetChartAppearance( ChartAppearanceTypes.View3D );

			// find BB
			if ( calculateBB == true )
				FindBB();

			float	Width, Height, Depth;

			Width	= xmax - xmin;
			Height	= ymax - ymin;
			Depth	= zmax - zmin;
			
			float diameter =  Width > Height ? Width : Height;
			diameter = ( Depth > diameter ) ? Depth : diameter;

			// Find centroids.
			float	Xc, Yc, Zc;	// Centroid.

			// Find Centroid
			Xc = ( xmax + xmin ) / 2;
			Yc = ( ymax + ymin ) / 2;
			Zc = ( zmax + zmin ) / 2;

			// Composed in call order from a unit matrix: the box centre is shifted to the origin,
			// then come the world transform, the X, Y and Z view rotations and the view scale (a
			// Scale of 100 gives 1), and finally a move of the origin to the centre of bounds.
			internalTransformation.unit();
			internalTransformation.translate( -Xc, -Yc, -Zc );

			internalTransformation.mult( transform );

			internalTransformation.xrot( viewApp.XRotation );
			internalTransformation.yrot( viewApp.YRotation );
			internalTransformation.zrot( viewApp.ZRotation );
			internalTransformation.scale ( viewApp.Scale/100 );

			internalTransformation.translate( bounds.X + bounds.Width/2, 
				bounds.Y + bounds.Height/2, 
				0 );

			// Transform must run before Z_Sort, which reads the transformed z values.
			Transform();
			Z_Sort();

			int pc = 0;
			for ( int k = 0; k < TotalInstructions; k++ )
			{
				// index into sorted Z array of instruction pointers.
				int GetIP = findex[ k ];

				// get back instructionpointer from instructionpointer dictionary
				pc = (int) InstructionPointer[ GetIP ];

				// programPrimitive is indexed by the instruction's program offset, matching pc.
				if ( this.SvgContainer != null )
				{
					this.SvgContainer.SetPrimitiveValues( (Core.Primitives.Primitive)this.SvgContainer.programPrimitive[ pc ] );
				}

				if ( this.FlashContainer != null )
				{
					this.FlashContainer.SetPrimitiveValues( (Core.Primitives.Primitive)this.FlashContainer.programPrimitive[ pc ] );
				}
              
				i = (InstructionSet)program[pc];

				// Vector3D has no case, so standalone points draw nothing. pc is reloaded from
				// InstructionPointer on each pass, so the drawing order comes from findex alone.
				switch ( i )
				{
					case	InstructionSet.DeviceLine:

						x	  = (float) program[++pc];
						y     = (float) program[++pc];
						++pc;

						x1    = (float) program[++pc];
						y1    = (float) program[++pc];
						++pc;		
	
						DictEntry	= (int) program[++pc];

						Core.Primitives.Line3D l;
						l = (Core.Primitives.Line3D)dictionary[DictEntry];

						Color c;
						// The opacity is cast to int and used as alpha; Color.FromArgb throws if
						// it falls outside 0 to 255.
						c = Color.FromArgb ( (int) l.PE.StrokeOpacity, l.PE.Stroke );
						P = FENNEBEXGraphics2D.GetLinePen ( c, l.PE.StrokeWidth, l.lineStyle );
						g.DrawLine( P, x, y, x1, y1 );
						
						break;

					case	InstructionSet.DeviceSphere:

						x		= (float) program[++pc];
						y		= (float) program[++pc];
						++pc;
						size	= (float) program[++pc];
						// The radius becomes a bounding square: x 100, y 50 and size 5 give the
						// rectangle 95, 45, 10, 10.
						g.DrawEllipse( P, x - size, y - size, 2 * size, 2 * size );

						break;

					case	InstructionSet.FillSphere:

						x		= (float) program[++pc];
						y		= (float) program[++pc];
						++pc;
						size	= (float) program[++pc];
						DictEntry	= (int) program[++pc];

						object o;
						o = dictionary[DictEntry];

						// The dictionary entry may be a Sphere, filled and stroked from its PE, or
						// a bare Color, filled only; any other type draws nothing.
						if ( o is Core.Primitives.Sphere)
						{
							Core.Primitives.Sphere s = (Core.Primitives.Sphere)o;
							Color fillColor		= Color.FromArgb ( 
								(int) s.PE.FillOpacity,		s.PE.Fill );
							Color strokeColor	= Color.FromArgb (
								(int) s.PE.StrokeOpacity,	s.PE.Stroke );
							g.FillEllipse	( new SolidBrush ( fillColor ),	x - size, y - size, 2 * size, 2 * size );
							g.DrawEllipse	( new Pen ( strokeColor ),		x - size, y - size, 2 * size, 2 * size );
						}
						else if ( o is Color )
						{
							g.FillEllipse	( new SolidBrush ( (Color)o ),	x - size, y - size, 2 * size, 2 * size );
						}
						break;
						
					case	InstructionSet.DrawGravityBox:

						x	  = (float) program[++pc];
						y     = (float) program[++pc];
						++pc;

						DictEntry	= (int) program[++pc];

						object boxo2  = dictionary[DictEntry];

						if ( boxo2 is Core.Primitives.Box3D)
						{
							Core.Primitives.Box3D box3D = (Core.Primitives.Box3D)boxo2;

							// Draws a fixed 100 by 50 Box and a fixed caption at the truncated
							// point, whatever the Box3D holds.
							Graphics2D.Draw( new Core.Primitives.Box ( new Point ( (int)x, (int)y ), 100, 50 ) );
							g.DrawString( "Jordan", f, brush, x, y );
						}
						break;

					case	InstructionSet.DeviceLabel:
						x	  = (float) program[++pc];
						y     = (float) program[++pc];
						++pc;
						DictEntry	= (int) program[++pc];
						object text	  = dictionary[DictEntry];

						if ( text is Core.Primitives.Text3D)
						{
							Core.Primitives.Text3D text3D = (Core.Primitives.Text3D)text;

							// The projected point overwrites the Text3D's bounds origin, truncated
							// to int, so the dictionary object keeps the last painted position.
							text3D.bounds.X = (int)x; 
							text3D.bounds.Y = (int)y; 

							Graphics2D.Draw ( text3D );
						}
						else
						{
							// Any entry that is not a Text3D is drawn as its ToString text in the
							// serif 8 font.
							g.DrawString( text.ToString(), f, brush, x, y );
							
						}
						break;
					
					case	InstructionSet.DrawPolygon3D:

						count = (int)program[++pc];
						++pc;

						// Prepare the endpoints
						PointF[] pts1 = new PointF[ count ];
						for ( j = 0; j < pts1.Length; j++ )
						{
							pts1[j].X = (float)program[ pc + j*3 ];
							pts1[j].Y = (float)program[ pc + j*3 + 1];
						}
						// Outlined with the shared pen P.
						g.DrawPolygon( P, pts1);

						// Logical transforms!
						// Add three of the parameters and another 1 for the index.
						pc += 3 * count;
						pc--;
						break;
					
					

					case	InstructionSet.FillPolygon3D:

						count = (int)program[++pc];
						++pc;
						PointF[] pts = new PointF[ count ];
						for ( j = 0; j < pts.Length; j++ )
						{
							pts[j].X = (float)program[ pc + j*3 ];
							pts[j].Y = (float)program[ pc + j*3 + 1];
						}

						// Logical transforms!
						pc += 3 * count;
						

						// count is reused here as the dictionary index after the triples, and that
						// entry must be a Color.
						count = (int)program[pc];

						g.FillPolygon( new SolidBrush ( (Color)dictionary[ count ] ) , pts );
						break;

					case	InstructionSet.DrawPolyline:

						count = (int)program[++pc];
						++pc;

						// Prepare the endpoints
						PointF[] pts2 = new PointF[ count ];
						for ( j = 0; j < pts2.Length; j++ )
						{
							pts2[j].X = (float)program[ pc + j*3 ];
							pts2[j].Y = (float)program[ pc + j*3 + 1];
						}

						// Logical transforms!
						pc += 3 * count;
						
						count = (int)program[pc];
						
						Core.Primitives.Polyline3D pl;
						pl = (Core.Primitives.Polyline3D) dictionary[ count ];
						c = Color.FromArgb ( (int) pl.PE.StrokeOpacity, pl.PE.Stroke );
						P = FENNEBEXGraphics2D.GetLinePen ( c, pl.PE.StrokeWidth, pl.lineStyle );

						// Drawn as count - 1 separate segments, so a single-point polyline draws
						// nothing.
						for ( j = 0; j < pts2.Length - 1; j++ )
							g.DrawLine( P, pts2[j].X, pts2[j].Y, pts2[j+1].X, pts2[j+1].Y );
						break;
					
					
					case	InstructionSet.DrawPointSet:

						count = (int)program[++pc];
						++pc;

						Core.Primitives.DataPoint[] pts3 = new Core.Primitives.DataPoint[ count ];

						Core.Primitives.PointSet3D ps;
						// The PointSet3D index sits after the triples, at pc + 3·count.
						ps = (Core.Primitives.PointSet3D) dictionary[ (int)program[pc + 3 * count] ];
						

						for ( int h = 0; h < pts3.Length; h++ )
						{
							pts3[h] = new Core.Primitives.DataPoint ( 
								(int)(float)program[ pc + h*3 ],  
								(int)(float)program[ pc + h*3 + 1] );
							// Each point takes its stroke colour and opacity from the matching
							// entry of ps.points, which needs at least count entries.
							pts3[h].PE.Stroke		= ps.points [ h ].PE.Stroke;
							pts3[h].PE.StrokeOpacity= ps.points [ h ].PE.StrokeOpacity;
						}

						// Logical transforms!
						pc += 3 * count;

						Core.Primitives.PointSet pset;
						pset = new Core.Primitives.PointSet( pts3, ps.icon, ps.iconSize );

						Graphics2D.Draw( pset );

						break;
					
					
					
					// With ObjectWise false, faces are drawn one by one at their own global depth;
					// when it is true, they are drawn only through DrawOFF.
					case	InstructionSet.DrawFace3D:
						{
							if ( ObjectWise == false )
							{
								DrawFace ( pc, g );
							}
						}
						break;

					case	InstructionSet.DrawOFF:

						if ( ObjectWise == true )
						{
							DrawOFF ( pc, g );
						}

						pc += 3;
						break;
				}

				// We need this here to count the number of instructions
				// and make it available for all graphics.
				++pc;

				if ( this.SvgContainer != null )
				{
					this.SvgContainer.ClosePrimitiveValues();
				}

				if ( this.FlashContainer != null )
				{
					this.FlashContainer.ClosePrimitiveValues();
				}

			}
		}

		/// <summary>
		/// Returns the largest vertex z of the face whose dictionary index follows the opcode at
		/// PC, or float.MinValue for a face with no vertices; GetFaceZ returns the sum instead.
		/// </summary>
		private float GetFaceZ1 ( int PC )
		{
			float minZ = float.MinValue;

			// We read the Number of lines here, but Zdepth was already calculated
			int index = (int) program[++PC];

			Core.Primitives.Face f;
			f = (Core.Primitives.Face) dictionary[ index ];

			// Extract the topmost Z coordinate and store it as Zval
			for ( int i = 0; i < f.index.Length; i++ )
			{
				index	= f.index [ i ];
				if ( minZ < (float)program[ index + 2 ] )
					minZ = (float)program[ index + 2 ];
			}

			return minZ;
		}

		/// <summary>
		/// Sums the z of each vertex of the face whose dictionary index follows the opcode at PC.
		/// Each vertex offset points at x, with z two slots later.
		/// </summary>
		float GetFaceZ ( int PC )
		{
			float zDepth = 0.0f;

			int index = (int) program[++PC];

			Core.Primitives.Face f;
			f = (Core.Primitives.Face) dictionary[ index ];

			// Sum the Z coordinates of the face's vertices
			for ( int i = 0; i < f.index.Length; i++ )
			{
				index	= f.index [ i ];
				zDepth	+= (float)program[ index + 2 ];
			}

			return zDepth;
		}

		/// <summary>
		/// Computes GetFaceZ for each face offset in sortedIndex and returns GetSortedOrderFloat of
		/// those depths. The result holds positions within sortedIndex, not program offsets.
		/// </summary>
		private int[] subFaceSort ( int[] sortedIndex )
		{
			{
				float[] zdepth		= new float[ sortedIndex.Length ];
				int one_to_n;
				int temp		= 0;

				for ( int i = 0; i < sortedIndex.Length; i++ )
				{
					temp = sortedIndex [ i ];
					float zval = GetFaceZ( temp );
					one_to_n	 = i;
					zdepth [ one_to_n ]	= zval;
				}

				return Resources.MiscFunctions.GetSortedOrderFloat( zdepth );
			}
		}

		/// <summary>
		/// Draws one object's faces in the order subFaceSort gives, passing each face instruction's
		/// offset to DrawFace. CellCount must not exceed the length of the array.
		/// </summary>
		private void DrawOFF ( int PC, GraphicsImage g )
		{
			int		CellCount;
			CellCount = (int) program[++PC];
			int[]	cell = (int[])program[++PC];

			// Get sorted z order
			int[] orderIndex = subFaceSort ( cell );

			// Iterate through the sorted cells
			// and implement the face painters algorithm
			for ( int t =0; t < CellCount; t++ )
				DrawFace ( cell[ orderIndex [ t ] ], g );
		}


		/// <summary>
		/// Reads the face's vertex offsets and takes projected x and y from program, then fills and
		/// outlines the face according to WireFrame and FaceCulling.
		/// </summary>
		private void DrawFace ( int PC, GraphicsImage g )
		{
			int index = (int) program[++PC];

			Core.Primitives.Face f;
			f = (Core.Primitives.Face) dictionary[ index ];

			// Extract the cords from the transformed set
			float x,y;
			PointF[] cords = new PointF[ f.index.Length ];

			cords = new PointF [ f.index.Length ];
			for ( int i = 0; i < f.index.Length; i++ )
			{
				index	= f.index [ i ];
				x =  (float)program[ index ];
				y =  (float)program[ index + 1 ];
				cords[ i ].X = x; cords[ i ].Y = y;
			}

			// Set the face drawing objects
			if ( WireFrame )
			{
				// In wire frame, a face gets a black outline only when its edge colour differs
				// from its fill colour and is not transparent.
				if ( f.color != f.edgeColor )
					if ( f.edgeColor != Color.Transparent )
					{
						// no fill
						g.DrawPolygon( Pens.Black, cords);
					}
			}
			else if ( FaceCulling == true )
			{
				// Culling needs at least three vertices and tests the first three in reverse
				// order. In screen coordinates, (0,0), (0,10), (10,0) gives +100 and is drawn,
				// while (0,0), (10,0), (0,10) gives -100 and is skipped. Faces with zero area are
				// drawn.
				if ( area ( cords[2], cords[1], cords[0] ) >= 0 )
				{
					if ( f.color != Color.Transparent )
						g.FillPolygon( 
							new SolidBrush ( f.color ), cords);
					if ( f.color != f.edgeColor )
						g.DrawPolygon( 
							new Pen ( f.edgeColor ), cords);
				}
			}
			else // No Culling
			{
				// Without culling, every face is filled and outlined, transparent colours
				// included.
				g.FillPolygon( 
					new SolidBrush ( f.color ), cords);
				g.DrawPolygon( 
					new Pen ( f.edgeColor ), cords);
			}
		}


		/// <param name="when">can be "TRANSFORM" or "REDUCE"</param>
		public void Summary ( string when, object[] codeSegment )
		{
			// Used to provide future code optimization information
		}

		#endregion

		// Some Utilities
		#region Utility Functions - Private
		public PointF[] getHull ( Segment seg )
		{
			// Returns null for a missing segment or one without points; otherwise it also sets
			// seg.zValue to the largest z among the points.
			if (seg == null)
				return null;
			if (seg.Points == null)
				return null;
			if (seg.Points.Length < 1)
				return null;

			PointF[] pts = new PointF[ seg.Points.Length ];
			int index;

			seg.zValue = float.MinValue;
			for ( int i = 0; i < seg.Points.Length; i++ )
			{
				index = seg.Points [ i ];

				// Each point is a program offset of x, with y and z in the next two slots.
				pts[i] = new PointF ( (float)program[index], (float)program[index+1] );
				if ((float)program[seg.Points [ i ] + 2 ] > seg.zValue)
					seg.zValue = (float)program[index+2];
			}

			return getHull ( pts );
		}

		/// <summary>
		/// Gift-wrapping convex hull. It starts at the point with the lowest Y (the first one on
		/// ties) and repeatedly picks as next vertex the q for which no other point r gives area(p,
		/// q, r) &gt; 0. The start point is added again at the end, closing the polygon: (0,0),
		/// (2,0), (1,2), (1,1) gives (0,0), (1,2), (2,0), (0,0). Returns null for fewer than two
		/// points.
		/// </summary>
		public PointF[] getHull(PointF[] pts)
		{
			if (pts.Length <= 1)
				return null;
			System.Collections.ArrayList hull = new System.Collections.ArrayList();
			PointF p, minY = pts[0];
			int i;
			for ( i = 1; i < pts.Length; i++)
				if ( pts[i].Y < minY.Y )
					minY = pts[i];

			hull.Add(minY);
			p = minY;
			// count caps the walk at pts.Length + 1 steps, so the loop ends even if the walk never
			// comes back to minY.
			int count = 0;
			do
			{
				// Index 0 is the first candidate unless it is p itself.
				int t = (pts[0] == p ? 1 : 0);
				PointF q = pts[t];
				for ( i = t + 1; i < pts.Length; i++)
					if ( pts[i] != p && area ( p, q, pts[i] ) > 0)
						q = pts[i];
				hull.Add( q );
				p = q;
				count++;
			}
			while ( count <= pts.Length && p != minY );

			PointF[] retVal = (PointF[])hull.ToArray(typeof(PointF));

			return retVal;
		}

		/// <summary>
		/// Finds the first hit-testable primitive in dictionary with the given row and column that
		/// has a segment, and returns that segment's hull with coordinates truncated to int.
		/// Returns null if nothing matches or the hull is null. If several segments reference the
		/// entry, the last one wins.
		/// </summary>
		public System.Drawing.Point[] ReverseHitTest(int row, int column)
		{
			System.Drawing.Point[] ptsArray = null;

			for (int i = 0; i < dictionary.Length; i++)
			{
				if (dictionary[i] is Core.Primitives.Primitive)
				{
					Core.Primitives.Primitive primShape = (Core.Primitives.Primitive)dictionary[i];
					if (((int)primShape.Caps & (int)Core.Primitives.PrimitiveCaps.Hittest) > 0)
					{
						if (primShape.Row == row && primShape.Column == column)
						{
							Segment seg = null;
							for (int k = 0; k < segments.Length; k++)
								if (i == ((Segment)segments[k]).DictEntry)
									seg = (Segment)segments[k];

							if (seg != null)
							{
								PointF[] hull = getHull(seg);
								if (hull != null)
								{
									ptsArray = new Point[hull.Length];
									for (int j = 0; j < hull.Length; j++)
									{
										ptsArray[j] = new Point((int)hull[j].X, (int)hull[j].Y);
									}
								}
								// Stops at the first entry that has a segment, even when its hull
								// is null; entries without a segment let the search continue.
								break;
							}
						} // if
					} // if
				} // if 
			} // for				
			
			return ptsArray;

		}
	
		#endregion
		
		#region Util
		
		// Function to determine whether the faces are facing the viewer or away from the viewer - Culling or fustrum removal
		private float area(PointF a, PointF b, PointF c)
		{
			// Twice the signed area of triangle abc, the cross product of b - a and c - a: (0,0),
			// (1,0), (0,1) gives 1, and swapping b and c gives -1.
			return
				b.X * c.Y - b.Y * c.X + c.X * a.Y - c.Y * a.X + a.X * b.Y - a.Y *	b.X;
		}
		
		#endregion
	}
}
