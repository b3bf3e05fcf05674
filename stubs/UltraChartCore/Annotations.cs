// Plain stand-in for the chart engine core (a renderer, not rebuilt): the annotation list that
// AnnotationsAppearance keeps.
using System;
using System.Collections;
using System.Drawing.Design;
using Infragistics.UltraChart.Resources;

namespace Infragistics.UltraChart.Core.Annotations
{
	public interface IAnnotation
	{
	}

	public class AnnotationCollection : CollectionBase
	{
		private IChartComponent component;

		public AnnotationCollection(IChartComponent component)
		{
			this.component = component;
		}

		public IAnnotation this[int index]
		{
			get { return (IAnnotation)this.List[index]; }
			set { this.List[index] = value; }
		}

		public int Add(IAnnotation annotation) { return this.List.Add(annotation); }

		public void Remove(IAnnotation annotation) { this.List.Remove(annotation); }
	}

	public class AnnotationCollectionEditor : UITypeEditor { }
}
