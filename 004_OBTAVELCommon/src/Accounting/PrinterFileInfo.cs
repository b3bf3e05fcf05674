/*
 * Holds plain data with get/set properties and no logic: PrinterFileInfo carries a queue name,
 * driver, port and file name, and DeviceProperties carries a printer name, model and manufacturer.
 * Nothing here validates or defaults values, so unset properties stay null.
 */
namespace OBTAVEL.Common.Accounting
{
    public class PrinterFileInfo
    {
        private string _queueName;
        private string _port;
        private string _driver;
        private string _usbFile;

        public string QueueName
        {
            get { return _queueName; }
            set { _queueName = value; }
        }

        public string Driver
        {
            get { return _driver; }
            set { _driver = value; }
        }

        public string Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// The value is stored in the _usbFile field.
        /// </summary>
        public string FileName
        {
            get { return _usbFile; }
            set { _usbFile = value; }
        }
    }

    public class DeviceProperties
    {
        private string _printerName;
        private string _model;
        private string _manufacturer;

        public string PrinterName
        {
            get { return _printerName; }
            set { _printerName = value; }
        }

        public string Model
        {
            get { return _model; }
            set { _model = value; }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; }
        }
    }
}
