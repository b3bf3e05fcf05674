using System;
using Infragistics.UltraChart.Core.Annotations;
using System.ComponentModel;
using System.Web.UI;
using System.Drawing.Design;

namespace Infragistics.UltraChart.Resources.Appearance
{
    /// <summary>
    /// The appearance object for  Annotations.
    /// </summary>
    public class AnnotationsAppearance : ChartAppearance
    {
        /// <summary>
        /// A collection of Annotation objects that will be drawn on the chart.
        /// </summary>
        /// <remarks>
        /// <p class="body" >You could have Annotation1 and Annotation2 as shown in the syntax below.</p>
        /// <p class="body" ><b>VB.NET</b></p>
        /// <p class="code" >' In this example, a chart called WebChart is being created. Two annotations are then added to the WebChart.</p>
        /// <p class="body" >Dim Annotation1 As New Annotation()</p>
        /// <p class="body" >Dim Annotation2 As New Annotation()</p>
        /// <p class="body" >&nbsp;</p>
        /// <p class="body" >WebChart.Annotations.Add(Annotation1)</p>
        /// <p class="body" >WebChart.Annotations.Add(Annotation2)</p>
        /// <p class="code" ></p>
        /// <p class="body" ><b>C#</b></p>
        /// <p class="code" >// In this example, a chart called WebChart is being created. Two annotations are then added to the WebChart.</p>
        /// <p class="body" >Annotation Annotation1 = new Annotation();</p>
        /// <p class="body" >Annotation Annotation2 = new Annotation();</p>
        /// <p class="body" >&nbsp;</p>
        /// <p class="body" >WebChart.Annotations.Add(Annotation1);</p>
        /// <p class="body" >WebChart.Annotations.Add(Annotation2);</p>
        /// </remarks>
        /// <seealso cref="AnnotationsAppearance.Add(IAnnotation)"/>
        /// <seealso cref="AnnotationsAppearance.Remove(IAnnotation)"/>
        ///   <seealso cref="AnnotationsAppearance"/>
        [Editor(typeof(AnnotationCollectionEditor), typeof(UITypeEditor))]
        [NotifyParentProperty(true)]
        [LocalizedDescription("SR_289")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public AnnotationCollection Annotations
        {
            // Created on first access, bound to the chart component given to the constructor.
            get
            {
                if (this._annotations == null)
                {
                    this._annotations = new AnnotationCollection(this.component);
                }
                return this._annotations;
            }
        }

        /// <summary>
        /// Gets/Sets IAnnotation objects in the Annotations collection's object at the specified index.
        /// </summary>
        /// <seealso cref="AnnotationsAppearance"/>
        /// <seealso cref="AnnotationsAppearance.Add(IAnnotation)"/>
        /// <seealso cref="AnnotationsAppearance.Remove(IAnnotation)"/>
        /// <remarks>The IAnnotation at the specific index of the Annotations collection of the Chartobject.</remarks>
        public IAnnotation this[int index]
        {
            get
            {
                return this.Annotations[index];
            }
            set
            {
                this.Annotations[index] = value;
            }
        }

        /// <summary>
        /// Indicates whether the annotations should be visible or not.
        /// </summary>
        /// <seealso cref="AnnotationsAppearance"/>
        /// <seealso cref="AnnotationsAppearance.Add(IAnnotation)"/>
        /// <seealso cref="AnnotationsAppearance.Remove(IAnnotation)"/>
        /// <remarks>Toggle the Visible property on if you want your annotations to be visible on your chart and off if you do not want your
        /// Annotations to be visible on your chart.
        /// </remarks>
        [NotifyParentProperty(true)]
        [LocalizedDescription("SR_290")]
        [PersistenceMode(PersistenceMode.Attribute)]
        [DefaultValue(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool Visible
        {
            get
            {
                return this._visible;
            }
            set
            {
                this._visible = value;

                // The component is optional here; without one, changing the setting marks nothing
                // for redraw.
                if (this.component != null)
                {
                    // Visibility affects layer output, so the layer-level cache is invalidated for
                    // the next render.
                    this.component.Invalidate(Shared.Styles.CacheLevel.LayerLevelCache);
                }
            }
        }

        /// <summary>
        /// Starts at true, matching DefaultValue(true), so the designer writes the value only when
        /// it is turned off.
        /// </summary>
        private bool _visible = true;

        private AnnotationCollection _annotations;

        #region methods
        /// <summary>
        /// Appends a IAnnotation object to the end of the IAnnotation collection.
        /// </summary>
        /// <seealso cref="AnnotationsAppearance"/>
        /// <seealso cref="AnnotationsAppearance.Add(IAnnotation)"/>
        /// <seealso cref="AnnotationsAppearance.Remove(IAnnotation)"/>
        /// <returns>
        /// The zero-based index where value is inserted.
        /// </returns>
        /// <param name="annotation">The IAnnotation you would like to add to the Annotations collection.</param>
        /// <p class="body" >You could have the IAnnotations decleared as shown.</p>
        /// <p class="body" ><b>VB.NET</b></p>
        /// <p class="code" >Dim Annotation1 As New Annotation()</p>
        /// <p class="code" >Dim Annotation2 As New Annotation()</p>
        /// <p class="code" ></p>
        /// <p class="body" ><b>C#</b></p>
        /// <p class="code" >Annotation Annotation1 = new Annotation();</p>
        /// <p class="code" >Annotation Annotation2 = new Annotation();</p>
        /// <p></p>
        /// <p class="body">
        /// You could have the IAnnotations added as shown.
        /// </p>
        /// <p class="body" ><b>VB.NET</b></p>
        /// <p class="code" >Chart.Annotations.Add(Annotation1); </p>
        /// <p class="code" >Chart.Annotations.Add(Annotation2); </p>
        /// <p class="code" ></p>
        /// <p class="body" ><b>C#</b></p>
        /// <p class="code" >Chart.Annotations.Add(Annotation1); </p>
        /// <p class="code" >Chart.Annotations.Add(Annotation2); </p>
        ///   <seealso cref="AnnotationsAppearance"/>
        /// <example>
        /// <code source="..\..\Includes\TextInclude_class.cs" region="Example.UltraChart.AnnotationsAppearance.Add" lang="C#" title="Adding Annotations" />
        /// <code source="..\..\Includes\TextInclude_Module.vb" region="Example.UltraChart.AnnotationsAppearance.Add" lang="VB.NET" title="Adding Annotations" />
        /// </example>
        public int Add(IAnnotation annotation)
        {
            return this.Annotations.Add(annotation);
        }

        /// <summary>
        /// Removes the first occurrence of a specific IAnnotation object in the IAnnotation collection.
        /// </summary>
        /// <param name="annotation">The IAnnotation transform you would like to remove from the Annotations collection.</param>
        /// <seealso cref="AnnotationsAppearance"/>
        /// <seealso cref="AnnotationsAppearance.Add(IAnnotation)"/>
        /// <seealso cref="AnnotationsAppearance.Remove(IAnnotation)"/>
        /// <p class="body" >You could have the IAnnotation decleared as shown.</p>
        /// <p class="body" ><b>VB.NET</b></p>
        /// <p class="code" >Dim Annotation1 As New Annotation()</p>
        /// <p class="code" ></p>
        /// <p class="body" ><b>C#</b></p>
        /// <p class="code" >Annotation Annotation1 = new Annotation();</p>
        /// <p class="body" >You could have the IAnnotation added and then removed as shown.</p>
        /// <p class="body" ><b>VB.NET</b></p>
        /// <p class="code" >Chart.Annotations.Add(Annotation1); </p>
        /// <p class="code" >Chart.Annotations.Remove(Annotation1); </p>
        /// <p class="code" >&nbsp; </p>
        /// <p class="code" ></p>
        /// <p class="body" ><b>C#</b></p>
        /// <p class="code" >Chart.Annotations.Add(Annotation1); </p>
        /// <p class="code" >Chart.Annotations.Remove(Annotation1); </p>
        /// <example>
        /// <code source="..\..\Includes\TextInclude_class.cs" region="Example.UltraChart.AnnotationsAppearance.Remove" lang="C#" title="Removing Annotations" />
        /// <code source="..\..\Includes\TextInclude_Module.vb" region="Example.UltraChart.AnnotationsAppearance.Remove" lang="VB.NET" title="Removing Annotations" />
        /// </example>
        public void Remove(IAnnotation annotation)
        {
            this.Annotations.Remove(annotation);
        }

        /// <summary>
        /// Removes the annotation at the specific position.
        /// </summary>
        /// <param name="index">The outter dimension index of an IAnnotation object you would like to retrieve</param>
        /// <seealso cref="AnnotationsAppearance"/>
        /// <seealso cref="AnnotationsAppearance.Add(IAnnotation)"/>
        /// <seealso cref="AnnotationsAppearance.Remove(IAnnotation)"/>
        public void RemoveAt(int index)
        {
            this.Annotations.RemoveAt(index);
        }

        #endregion methods

        #region ShouldSerialize/Reset
        /// <summary>
        /// True when either the annotation list or Visible differs from its default; used to decide
        /// whether the whole appearance is persisted.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerialize()
        {
            return this.ShouldSerializeAnnotations() || this.ShouldSerializeVisible();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeAnnotations()
        {
            // Reading Annotations creates the collection if needed, so this check never sees null.
            return this.Annotations.Count > 0;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeVisible()
        {
            // Persisted only when false, because true is the default.
            return !this.Visible;
        }




        #endregion ShouldSerialize/Reset		

        #region Constructors

        /// <summary>
        /// Constructor.  Initializes a new instance of the  AnnotationsAppearance class.
        /// </summary>
        public AnnotationsAppearance(IChartComponent component)
            : base(component)
        {
        }

        #endregion Constructors
    }
}
