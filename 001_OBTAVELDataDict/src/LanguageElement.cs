/*
 * Holds a language's name, short name and character set, filled by DataDictReader.LoadLanguages.
 * All fields start as empty strings, and that loader never sets LType.
 */
namespace OBTAVEL.DataDict
{
	public class LanguageElement
	{
		private string sName;
		private string sLType;
		private string sShortName;
		private string sCharSet;

		public LanguageElement()
		{
			sLType = "";
			sName = "";
			sShortName = "";
			sCharSet = "";
		}

		public string Name
		{
			get
			{ 
				return sName; 
			} 
			set
			{ 
				sName = value; 
			}
		}
		public string LType
		{
			get
			{ 
				return sLType; 
			} 
			set
			{ 
				sLType = value; 
			}
		}
		public string ShortName
		{
			get
			{ 
				return sShortName; 
			} 
			set
			{ 
				sShortName = value; 
			}
		}
		public string CharSet
		{
			get
			{ 
				return sCharSet; 
			} 
			set
			{ 
				sCharSet = value; 
			}
		}
	}
}
