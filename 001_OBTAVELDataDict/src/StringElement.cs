/*
 * The name and description text for one key in one language; this is the cell type of
 * DataDictReader.seArray.
 */
namespace OBTAVEL.DataDict
{
	public class StringElement
	{

        private string stringname;
        private string stringdesc;

		public StringElement()
		{
            stringname = "";
            stringdesc = "";
		}

        /// <summary>
        /// Stores the arguments as given, so null stays null. The parameterless constructor starts
        /// both as empty strings, which the fallback lookups treat as missing.
        /// </summary>
        public StringElement(string strName, string strDesc)
        {
            stringname = strName;
            stringdesc = strDesc;
        }

        public string Name
        {
            get
            {
                // Get
                return stringname;
            }
            set
            {
                // Set
                stringname = value;
            }
        }

        public string Desc
        {
            get
            {
                // Get
                return stringdesc;
            }
            set
            {
                // Set
                stringdesc = value;
            }
        }
	}
}
