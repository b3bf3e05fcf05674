/*
 * Groups three independent sets of accessibility settings: the image-map areas, the main chart
 * image, and the remaining images such as the cross hairs. Each child is created with the object
 * and exposed as an expandable inner property. The ShouldSerialize and Reset members here forward
 * to the child's own methods, so the designer persists a child only when it holds something and
 * resets its contents in place.
 */
using System.ComponentModel;
using System.Web.UI;

namespace Infragistics.UltraChart.Resources.Appearance
{
	/// <summary>
	/// Desc: Section 508 appearance grouping the chart items, chart image and miscellaneous attributes.
	/// </summary>
	public class Section508WebAppearance : ChartAppearance
	{
		#region Member Variables

		/// <summary>
		/// Created eagerly so the designer has an object to expand from the start; the setter can
		/// swap in another instance.
		/// </summary>
		private Section508ChartItems _ChartItems = new Section508ChartItems();

		private Section508ChartImage _ChartImage = new Section508ChartImage();

		private Section508ChartMisc _chartMisc = new Section508ChartMisc();

		#endregion

		#region Properties

		/// <summary>
		/// Gets/sets the Section 508 attributes of the image map areas.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[LocalizedDescription("Web_SR_1048")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		public Section508ChartItems ChartItems
		{
			get
			{
				return _ChartItems;
			}
			set
			{
				_ChartItems = value;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeChartItems()
		{
			return _ChartItems.ShouldSerialize();
		}

		/// <summary>
		/// Resets the current object's values in place and keeps the instance, so references held
		/// elsewhere see the cleared values.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetChartItems()
		{
			ChartItems.Reset();
		}

		/// <summary>
		/// Gets/sets the Section 508 attributes of the chart image.
		/// </summary>
		[NotifyParentProperty(true)]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[LocalizedDescription("Web_SR_1049")]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		public Section508ChartImage ChartImage
		{
			get
			{
				return _ChartImage;
			}
			set
			{
				_ChartImage = value;
			}
		}

		/// <summary>
		/// The field is typed Section508ChartImage, so this calls that class's own ShouldSerialize,
		/// which also counts the values it inherits.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeChartImage()
		{
			return _ChartImage.ShouldSerialize();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetChartImage()
		{
			ChartImage.Reset();
		}

		/// <summary>
		/// Gets/sets the Section 508 attributes of the remaining chart images.
		/// </summary>
		[LocalizedDescription("Web_SR_1050")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		public Section508ChartMisc ChartMisc
		{
			get
			{
				return _chartMisc;
			}
			set
			{
				_chartMisc = value;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeChartMisc()
		{
			return ChartMisc.ShouldSerialize();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetChartMisc()
		{
			ChartMisc.Reset();
		}

		/// <summary>
		/// True if any of the three groups has something to persist; the order only decides which
		/// checks are skipped once one returns true.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerialize()
		{
			return _ChartImage.ShouldSerialize() || _ChartItems.ShouldSerialize() || ChartMisc.ShouldSerialize();
		}

		/// <summary>
		/// Resets each group in place; the three are independent, so the order does not change the
		/// result.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Reset()
		{
			_ChartImage.Reset();
			_ChartItems.Reset();
			ChartMisc.Reset();
		}

		#endregion

		public override string ToString()
		{
			return "Assistive Properties";
		}
	}
}
