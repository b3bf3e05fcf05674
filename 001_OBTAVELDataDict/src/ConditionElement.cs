/*
 * Holds one condition record from the data dictionary: a name, a relation code, a key, a
 * comma-separated value and two further condition ids, plus integer and string views of the value
 * that are parsed when first read.
 */
global using Condition = OBTAVEL.DataDict.ConditionElement;
using System;
using System.Collections.Generic;
namespace OBTAVEL.DataDict
{
	public class ConditionElement
	{
		private string sName;
		private int sRelation;
		private int sKey;
		private string sValue;
		/// <summary>
		/// Ids of two further conditions; DataDictReader.AddCondModels follows both when Relation
		/// is OR.
		/// </summary>
		private int sCond1;
		private int sCond2;

		public ConditionElement ()
		{
			sName = "";
			sRelation = 0;
			sKey = 0;
			sValue = "";
			sCond1 = 0;
			sCond2 = 0;		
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

		public int Relation
		{
			get
			{ 
				return sRelation; 
			}
			set
			{ 
				sRelation = value; 
			}
		}
		public int Key
		{
			get
			{ 
				return sKey; 
			}
			set
			{ 
				sKey = value; 
			}
		}
		public string Value
		{
			get
			{ 
				return sValue; 
			}
			set
			{ 
				sValue = value; 
			}
		}

        /// <summary>
        /// Parsed on the first read of IntValues and then kept, so a later change to Value does not
        /// show here. Pieces that fail int.TryParse are dropped and surrounding spaces are
        /// accepted, so "3, 7,x" gives [3, 7].
        /// </summary>
        private List<int> _IntValues;
        public List<int> IntValues
        {
            get
            {
                if (_IntValues == null)
                {
                    _IntValues = new List<int>();
                    if (!String.IsNullOrEmpty(Value))
                    {
                        foreach (string sValue in Value.Split(','))
                        {
                            int iVal;
                            if (int.TryParse(sValue, out iVal))
                            {
                                _IntValues.Add(iVal);
                            }
                        }
                    }
                }
                return _IntValues;
            }
        }

        /// <summary>
        /// Also cached on the first read. Each comma-separated piece is trimmed and kept even when
        /// empty, so "a, b,,c" gives ["a", "b", "", "c"]. A null or empty Value gives an empty
        /// list.
        /// </summary>
        private List<string> _StrValues;
        public List<string> StrValues
        {
            get
            {
                if (_StrValues == null)
                {
                    _StrValues = new List<string>();
                    if (!String.IsNullOrEmpty(Value))
                    {
                        foreach (string sValue in Value.Trim().Split(','))
                        {
                            _StrValues.Add(sValue.Trim());
                        }
                    }
                }
                return _StrValues;
            }
        }

        public int Cond1
		{
			get
			{ 
				return sCond1; 
			}
			set
			{ 
				sCond1 = value; 
			}
		}
		public int Cond2
		{
			get
			{ 
				return sCond2; 
			}
			set
			{ 
				sCond2 = value; 
			}
		}
    }
}
