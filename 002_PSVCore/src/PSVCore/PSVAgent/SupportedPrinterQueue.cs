using System.Collections.Generic;

namespace PSVCore.PSVAgent
{
    /// <summary>
    /// Represents a printer queue that has its driver listed in SIDE's list of supported drivers.
    /// </summary>
    public class SupportedPrinterQueue
    {
        private Dictionary<string, string> _Properties;
        private SupportedDriver _Driver;

        /// <summary>
        /// Creates a new instance of the SupportedPrinterQueue class.
        /// </summary>
        /// <param name="properties">Parameters read from the WINSPOOL print queue API.</param>
        /// <param name="driver">SIDE's supported driver that the printer queue's driver matches.</param>
        public SupportedPrinterQueue(Dictionary<string, string> properties, SupportedDriver driver)
        {
            _Properties = properties;
            _Driver = driver;
        }

        /// <summary>
        /// Properties as read directly from the WINSPOOL print queue API.
        /// </summary>
        public Dictionary<string, string> Properties
        {
            get { return _Properties; }
        }

        /// <summary>
        /// SIDE's supported driver that the printer queue's driver matches.
        /// </summary>
        public SupportedDriver Driver
        {
            get { return _Driver; }
        }

        /// <summary>
        /// Syntax sugar to return print queue properties by indexing the printer queue itself.
        /// </summary>
        /// <param name="propertyName">Name of the property value to get.</param>
        /// <returns>Property value as read directly from the WINSPOOL print queue API.</returns>
        public string this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }
    }
}
