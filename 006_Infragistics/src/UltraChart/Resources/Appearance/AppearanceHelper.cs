#region Using directives

using System;
#endregion

using System.Reflection;

namespace Infragistics.UltraChart.Resources.Appearance
{
    /// <summary>
    /// Base class for chart appearance objects that set a property of their parent 
    /// appearance when they are modified.
    /// </summary>
    [Serializable()]
    public abstract class AppearanceHelper : ChartAppearance
    {
        #region Fields

        /// <summary>
        /// Parent appearance object.
        /// </summary>
        protected ChartAppearance parentAppearance;

        /// <summary>
        /// Name of the parent property that is set when this appearance is modified.
        /// </summary>
        protected string appearanceProperty;

        #endregion //Fields

        #region Properties

        #region GetParentAppearance
        /// <summary>
        /// Returns the parent appearance object.
        /// </summary>
        /// <returns>The parent appearance object.</returns>
        public ChartAppearance GetParentAppearance()
        {
            return this.parentAppearance;
        }
        #endregion //GetParentAppearance	
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.  Creates a AppearanceHelper object.
        /// </summary>
        public AppearanceHelper() : base()
        {
            // A parameterless instance has no parent, so UpdateParentProperty returns false until
            // SetParentAppearance is called.
            this.Initialize(null, "");
        }

        /// <summary>
        /// Initializes a AppearanceHelper object.
        /// </summary>
        /// <param name="parent">Parent AppearanceBase object.</param>
        /// <param name="propertyName">Property name used to set the parent property if the child appearance is modified.</param>
        public void Initialize(ChartAppearance parent, string propertyName)
        {
            this.parentAppearance = parent;
            this.appearanceProperty = propertyName;
        }

        /// <summary>
        /// Constructor.  Creates a AppearanceHelper object.
        /// </summary>
        /// <param name="parent">Parent AppearanceBase object.</param>
        /// <param name="propertyName">Property name used to set the parent property if the child appearance is modified.</param>
        public AppearanceHelper(ChartAppearance parent, string propertyName)
        {
            this.Initialize(parent, propertyName);
        }

        /// <summary>
        /// Constructor.  Creates a AppearanceHelper object.
        /// </summary>
        /// <param name="parent">Parent AppearanceBase object.</param>
        /// <param name="propertyName">Property name used to set the parent property if the child appearance is modified.</param>
        /// <param name="component">Chart component reference.</param>
        public AppearanceHelper(ChartAppearance parent, string propertyName, IChartComponent component)
            : base(component)
        {
            this.Initialize(parent, propertyName);
        }


        #endregion //Constructor

        #region Methods

        #region SetParentAppearance
        /// <summary>
        /// Sets the parent AppearanceBase object.
        /// </summary>
        /// <param name="parent">Parent AppearanceBase object.</param>
        public void SetParentAppearance(ChartAppearance parent)
        {
            this.parentAppearance = parent;
        }
        #endregion //SetParentAppearance

        #region SetParentProperty
        /// <summary>
        /// Sets the property name used to set the parent property if the child appearance is modified.
        /// </summary>
        /// <param name="propertyName">Property name used to set the parent property if the child appearance is modified.</param>
        public void SetParentProperty(string propertyName)
        {
            // Null is rejected. An empty name is allowed here, but it makes reflection find no
            // property later.
            if (propertyName != null)
            {
                this.appearanceProperty = propertyName;
            }
            else
            {
                throw new ArgumentNullException("propertyName", string.Format(SR.GetString("SR_203"), "SetParentProperty"));
            }
        }
        #endregion //SetParentProperty	

        #region UpdateParentProperty
        /// <summary>
        /// Writes this object back into the parent's property of the stored name via reflection.
        /// Returns true when updates are suppressed or the set succeeded. Returns false when there
        /// is no parent or no such property.
        /// </summary>
        internal bool UpdateParentProperty()
        {
            if (this.noUpdate)
            {
                return true;
            }

            if (this.parentAppearance != null)
            {
                PropertyInfo prop = null;

                try
                {
                    // Reflection exceptions are rethrown with messages that name the property and
                    // parent type.
                    prop = this.parentAppearance.GetType().GetProperty(this.appearanceProperty);
                }
                catch (ArgumentNullException)
                {
                    throw new ArgumentNullException("appearanceProperty", SR.GetString("SR_204"));
                }
                catch (AmbiguousMatchException ex)
                {
                    throw new AmbiguousMatchException(
                        string.Format(SR.GetString("SR_205"), this.appearanceProperty, this.parentAppearance.GetType().Name), ex);
                }

                if (prop != null)
                {
                    try
                    {
                        // The property must accept this object's type; otherwise an
                        // ArgumentException naming the property is raised.
                        prop.SetValue(this.parentAppearance, this, null);
                    }
                    catch (ArgumentException)
                    {
                        throw new ArgumentException(
                            string.Format(SR.GetString("SR_206"),
                                              this.appearanceProperty), "appearanceProperty");
                    }

                    return true;
                }
            }

            return false;
        }
        #endregion //UpdateParentProperty
        #endregion //Methods
    }
}
