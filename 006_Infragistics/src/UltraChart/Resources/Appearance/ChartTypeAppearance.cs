using System;
using System.ComponentModel;
namespace Infragistics.UltraChart.Resources.Appearance
{
    /// <summary>
    ///   <para>Stores the ChartTypeAppearance characteristics of the Chart Control object.</para>
    /// </summary>
    /// <seealso cref="ChartAppearance"/>
    [System.ComponentModel.TypeConverter(typeof(ChartTypeAppearance.ChartTypeAppearanceConverter))]
    public abstract class ChartTypeAppearance : ChartAppearance
    {
        #region ShouldSerialize/Reset

        #region ShouldSerialize
        /// <summary>
        /// Returns true if the object should be persisted in code.
        /// </summary>
        public abstract bool ShouldSerialize();

        #endregion

        #region CreateInstanceDescriptor
        /// <summary>
        /// Returns an InstanceDescriptor used for serialzing this object.
        /// </summary>
        protected virtual System.ComponentModel.Design.Serialization.InstanceDescriptor CreateInstanceDescriptor()
        {
            // Needs a public parameterless constructor. The descriptor is incomplete (false), so
            // the designer serializes the remaining properties separately.
            System.Reflection.ConstructorInfo cI = this.GetType().GetConstructor(new Type[] { });
            return new System.ComponentModel.Design.Serialization.InstanceDescriptor(cI, new System.Collections.ArrayList(), false);
        }
        #endregion //CreateInstanceDescriptor

        #endregion ShouldSerialize/Reset

        #region Constructor

        /// <summary>
        /// Constructor.  Creates a ChartTypeAppearance object with no default property values.
        /// </summary>
        public ChartTypeAppearance() : base()
        {
        }

        /// <summary>
        /// Constructor.  Creates a ChartTypeAppearance object.
        /// </summary>
        /// <param name="component">Chart component reference.</param>
        public ChartTypeAppearance(IChartComponent component)
            : base(component)
        {

        }
        #endregion //Constructor

        #region TypeConverter
        /// <summary>
        /// Lets the designer expand the appearance and write it to code through an
        /// InstanceDescriptor.
        /// </summary>
        internal class ChartTypeAppearanceConverter : System.ComponentModel.ExpandableObjectConverter
        {

            #region CanConvertTo
            /// <summary>
            /// Returns whether this converter can convert the object to the specified type.
            /// </summary>
            /// <param name="context">A formatter context.</param>
            /// <param name="destinationType">A Type that represents the type to convert to.</param>
            /// <returns>A Boolean value.</returns>
            /// <remarks>
            /// <p class="body">This method overrides the CanConvertTo method of the base ExpandableObjectConverter class.</p>
            /// </remarks>
            public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
                    return true;
                return base.CanConvertTo(context, destinationType);
            }

            #endregion //CanConvertTo
            #region ConvertTo
            /// <summary>
            /// Convert this object to another type.
            /// </summary>
            /// <param name="context">A formatter context.</param>
            /// <param name="culture">A CultureInfo.</param>
            /// <param name="value">A value to convert.</param>
            /// <param name="destinationType">A destination Type.</param>
            /// <returns>An object converted from this object.</returns>
            /// <remarks>
            /// <p class="body">This method overrides the ConvertTo method of the base ExpandableObjectConverter class.</p>
            /// </remarks>
            public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
            {
                if (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
                    return ((ChartTypeAppearance)value).CreateInstanceDescriptor();

                return base.ConvertTo(context, culture, value, destinationType);
            }
            #endregion //ConvertTo

            #region CanConvertFrom
            /// <summary>
            /// Returns whether this converter can convert an object of the given type to the type of this converter.
            /// </summary>
            /// <param name="context">A formatter context.</param>
            /// <param name="sourceType">A Type.</param>
            /// <returns>A Boolean value.</returns>
            /// <remarks>
            /// <p class="body">This method overrides the CanConvertFrom method of the base ExpandableObjectConverter class.</p>
            /// </remarks>
            public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Type sourceType)
            {
                // Accepts every source type, so conversion-from is handed to the base converter.
                return true;
            }
            #endregion //CanConvertFrom
        }
        #endregion //TypeConverter

        #region Methods

        #region CopyProperties
        /// <summary>
        /// Copies the contents of this object to the object passed in.
        /// </summary>
        /// <param name="copyTo">The object to copy the properties to.</param>
        public virtual void CopyProperties(ChartTypeAppearance copyTo)
        {
            // Copies only the base state; derived types add their own settings.
            copyTo.component = this.component;
            copyTo.dirty = this.dirty;
            copyTo.noUpdate = this.noUpdate;
        }
        #endregion //CopyProperties

        #region ToString
        /// <summary>
        /// Returns a string representation of the ChartAppearance object.
        /// </summary>
        public override string ToString()
        {
            return SR.GetString("SR_61");
        }
        #endregion //ToString
        #endregion //Methods
    }
}
