/*
 * Builds the HTML image map and client script text for an interactive chart image.
 * CIMEventDelegate renders one listener function inside script tags. HTMLTag is an ArrayList of
 * child elements that renders as a tag with encoded attributes and tab-indented children. CIMMap
 * is a "map" tag whose ToString first emits each listener's code, then builds a dispatcher
 * function, named from the engine prefix, that calls every non-null listener. It then sets mouse
 * event attributes on each CIMShape child according to the event mask, and finally renders the
 * tag. CIMShapeComparer orders shapes by the numeric value of their primitives.
 */
using System;
using System.Collections;

using Infragistics.UltraChart.Data;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Shared.Styles;

using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Core.Util;

namespace Infragistics.UltraChart.Render.ActiveImage
{
	/// <summary>
	/// CIMEventDelegate.
	/// </summary>
	public class CIMEventDelegate
	{
		// Constructor - default
		public CIMEventDelegate()
		{
			m_lang = ScriptLanguage.JavaScript; 
		}

		// Constructor - set delegate language
		public CIMEventDelegate(ScriptLanguage name)
		{
			m_lang = name; 
		}

		// Constructor - set function name used in client event listener code.
		public CIMEventDelegate(string name)
		{
			m_name = name; 
		}

		// Constructor - set function name and delegate language.
		public CIMEventDelegate(string name, ScriptLanguage language)
		{
			m_name = name; 
			m_lang = language; 
		}

		// URL used in for redirect code..
		public string URL
		{
			get { return m_URL; }
			set { m_URL = value; }
		}

		// Event Arguments used in function
		public object Arguments
		{
			get { return m_funcArgs; }
			set {
				// A string is stored as given. A string array is joined with commas, so
				// {"a","b","c"} becomes "a,b,c". A value of any other type leaves the previous
				// argument list in place.
				if(value is string)
				{
					m_funcArgs = (string)value;
				}
				else if(value is string[])
				{
					m_funcArgs = ((string[])value)[0];
					for(int i = 1; i < ((string[])value).Length; i++)
					{
						m_funcArgs = m_funcArgs + "," +((string[])value)[i];
					}
				}
			}
		}

		// Actual client code associated with the event.
		// The function shell should be omitted, since this is
		// created by the framework.
		public string Code
		{
			get { return m_code; }
			set { m_code = value; }
		}

		// The language of the client script code
		public ScriptLanguage Language
		{
			get { return m_lang; }
			set { m_lang = value; }
		}

		// The name of the javascript or VBScript function
		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public string DeclSpec
		{
			get { return m_decl; }
			set { m_decl = value; }
		}

		// relevant member variables.
		private ScriptLanguage m_lang;
		private string m_URL = "";
		private string m_code= "";
		private string m_name= "";
		/// <summary>
		/// Parameter list written into the generated function until Arguments is set.
		/// </summary>
		private string m_funcArgs = "this_ref, row, column, event_name";
		private string m_decl = "";

		// mostly static methods.
		public static readonly int MOUSE_OVER = 1;
		/// <summary>
		/// These are bit flags, so they can be combined with OR into the mask that CIMMap tests
		/// with &amp;. For example, 5 means MOUSE_OVER plus MOUSE_CLICKED.
		/// </summary>
		public static readonly int MOUSE_OUT  = 2;
		public static readonly int MOUSE_CLICKED = 4;
		public static readonly int DRILLED_DOWN = 8;
		public static readonly int MOUSE_DOUBLECLICKED = 16;

		/// <summary>
		/// Wraps Code in a function called Name that takes m_funcArgs as its parameters, with
		/// DeclSpec ahead of it. All of it sits between the language's script open and close tags
		/// and is bracketed by BEGIN and END HTML comments. All language-specific text comes from
		/// ScriptConstants.
		/// </summary>
		public override string ToString()
		{
			// Create the function wrapper.
			string str = "";
			ScriptConstants sc = new ScriptConstants();
			sc.Language = Language;

			str = "<!-- " + sc.getName() + " code for listener " + Name + "  BEGIN -->\n";
			str += sc.getTagBegin() + "\n";

			// create variable declaration, global variables.
			str += DeclSpec + "\n\n";
			// create function shell.
			str += sc.getFuncOpen(Name, m_funcArgs) + "\n";
			str += Code + "\n";
			str += sc.getFuncClose() + "\n";

			str += sc.getTagEnd() + "\n";
			str += "<!-- " + sc.getName() + " code for listener " + Name + " END -->\n";

			return str;
		}
	}


	/// <summary>
	/// Summary description for HTMLTag.
	/// </summary>
	public class HTMLTag : ArrayList
	{
		/// <summary>
		/// Tag name used when a constructor does not supply one.
		/// </summary>
		string tagName			 = "pvtag";
		Hashtable attrib;
		public HTMLTag()
		{
			this.attrib			 = new Hashtable();
		}
		public HTMLTag(string name)
		{
			this.attrib			 = new Hashtable();
			this.tagName		 = name;
		}
		public HTMLTag(ArrayList elements)
		{
			this.attrib			 = new Hashtable();
			for(int i = 0; i < elements.Count; i++)
			{
				this.Add(elements[i]);
			}
		}

		/// <summary>
		/// The given table is kept by reference, so later changes to it appear in the output.
		/// </summary>
		public HTMLTag(Hashtable atrs)
		{
			this.attrib			 = atrs;
		}
		
		public HTMLTag(string name, Hashtable atrs, ArrayList elements)
		{
			this.attrib			 = new Hashtable();
			this.tagName		 = name;
			// Replaces the empty table created two lines above with the caller's table.
			this.attrib			 = atrs;
			for(int i = 0; i < elements.Count; i++)
			{
				this.Add(elements[i]);
			}
		}

		/// <summary>
		/// Writes the opening tag with each attribute value encoded. Each child is then written
		/// after depth tabs, with depth raised around the child's ToString so nested tags indent
		/// one level deeper and depth returns to its earlier value afterwards. The "&gt;" and the
		/// children are written only when the attribute table is not null. Tag names that
		/// ScriptConstants.excludeEndTag accepts get no closing tag.
		/// </summary>
		public override string ToString()
		{
			string str = "<" + this.tagName + "";
			if(attrib != null)
			{
				System.Collections.IDictionaryEnumerator e = attrib.GetEnumerator();
				object o = null;
				int i;
				while(e.MoveNext())
				{
					o = e.Key;
					str += " " + o + "=\"" + encodeAttributeValue(e.Value) + "\"";
				}
				str += ">\n";
				for(i = 0; i < this.Count; i++)
				{
					depth ++;
					for(int j = 0; j < depth; j ++)
					{
						str += "\t";
					}
					str += this[i].ToString();
					depth --;
				}			
			}
			// Indents the closing tag by one tab less than the current depth. A top-level tag, at
			// depth 0, gets none.
			for(int j = 0; j < depth-1; j ++)
			{
				str += "\t";
			}
			if(!ScriptConstants.excludeEndTag(tagName))
				str = str + "</" + this.tagName + ">\n";
			return str;
		}


		private static string encodeAttributeValue(object value)
		{
			if(value == null)
			{
				return "";
			}
			// "&" is replaced first so the entities produced by the later replacements are not
			// encoded again. For example, a"b becomes a&quot;b.
			return value.ToString().Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		#region AttributeManipulation
		// fill in manipulation methods for attributes
		public string getName()
		{
			return tagName;
		}
		public void setName(string name)
		{
			tagName = name;
		}

		public void removeAttribute(object name)
		{
			attrib.Remove(name);
		}
		public void setAttribute(object name, object value)
		{
			attrib[name] = value;
		}
		public object getAttribute(object name)
		{
			return attrib[name];
		}
		public void setAttributes(string[] attribs)
		{
			// Reads the array as name,value pairs, so an odd trailing element is ignored. Unlike
			// setAttribute, Hashtable.Add throws when a name is already present.
			for(int i = 0; i < attribs.Length-1; i+= 2)
			{
				attrib.Add(attribs[i], attribs[i+1]);
			}
		}
		public void setAttributes(Hashtable attribs)
		{
			// Adopts the caller's table by reference instead of copying its entries.
			attrib = attribs;
		}
		public Hashtable getAttributes()
		{
			return attrib;
		}
		public void clearAttributes()
		{
			attrib.Clear();
		}
		#endregion

		/// <summary>
		/// This class manages an ArrayList.  the contents of this arraylist will
		/// be output when toString is called using the depth of the tag to
		/// decide how many tabs to include to indent the output.  The results of
		/// these methods should be familiar to anyone that has taken a look at
		/// an HTML file.
		/// </summary>
		private static int depth = 0;

		public override void Clear()
		{
			base.Clear();
		}
	}// end class HTMLTag

	/// <summary>
	/// Summary description for CIMMap.
	/// </summary>
	public class CIMMap : HTMLTag
	{
		/// <summary>
		/// Passing "map" to the base constructor makes this render as a map element.
		/// </summary>
		public CIMMap() : base("map")
		{
			this.data					= null;
			this.environ				= null;
		}
		
		IChartData data;
		Hashtable environ;

		/// <summary>
		/// Every entry must be a CIMEventDelegate or null, because ToString casts each one.
		/// </summary>
		public System.Collections.ArrayList Listener = new System.Collections.ArrayList();
		public string		CodeTrail						= "";	// Code appears after delegate code.
		public string		DeclSpec						= "";   // variable declaration section.

		public void setData(IChartData dat)
		{
			this.data		= dat;			
		}

		public void setEnvironment(Hashtable environment)
		{
			environ			= environment;
		}

		string	m_eventEnginePrefix			= "ulc";

		public void setEnginePrefix(string pre)
		{
			m_eventEnginePrefix				= pre;
		}

		public string getEnginePrefix()
		{
			return m_eventEnginePrefix;
		}

		ScriptLanguage	m_callbackLang		= ScriptLanguage.VBScript;

		public void setClientSideCallbackLanguage(ScriptLanguage l)
		{
			m_callbackLang					= l;
		}

		public ScriptLanguage getClientSideCallbackLanguage()
		{
			return m_callbackLang;
		}

		/// <summary>
		/// Argument names for the listener call. ToString matches each name by case-insensitive
		/// prefix to decide what value to pass in that position.
		/// </summary>
		string[] m_arguments				= 
			{ "this_ref", "row", "column", "event_name" };
		bool m_generateListenerCode			= true;

		public bool GenerateListenerCode
		{
			get
			{
				return m_generateListenerCode;
			}
			set
			{
				m_generateListenerCode = value;
			}
		}
		bool m_clientSide					= true;
		bool m_serverSide					= false;
		/// <summary>
		/// By default only clicks get a handler attribute.
		/// </summary>
		int m_eventMask						= CIMEventDelegate.MOUSE_CLICKED;

		public bool ClientSide
		{
			get
			{
				return m_clientSide;
			}
			set
			{
				m_clientSide = value;
			}
		}

		public bool ServerSide
		{
			get
			{
				return m_serverSide;
			}
			set
			{
				m_serverSide = value;
			}
		}

		public void setPVCEventMask(int evtM)
		{
			m_eventMask = evtM;
		}

		public int getPVCEventMask()
		{
			return m_eventMask;
		}


		/// <summary>
		/// Rendering changes this object and its listeners. It sets onmousemove on the map and
		/// event attributes on every shape, and it overwrites each listener's Arguments. It also
		/// reverses the child list, so a second call renders the shapes in the opposite order.
		/// Every child must be a CIMShape, because each one is cast.
		/// </summary>
		public override string ToString()
		{
			string ret						= "";
			// With the default prefix "ulc", the dispatcher function is named "ulc_pRcEv".
			CIMEventDelegate defF			= new CIMEventDelegate(m_eventEnginePrefix+"_pRcEv", m_callbackLang);
			defF.Arguments					= m_arguments;
			defF.DeclSpec					= DeclSpec;
			ScriptConstants sq				= new ScriptConstants(m_callbackLang);

			string args						= "";
			// Joins the argument names with commas, for example "this_ref,row,column,event_name".
			// These become the parameters the dispatcher passes to each listener.
			for(int i = 0; i < m_arguments.Length-1; i++)
			{
				args						+= m_arguments[i] + ",";
			}
			args							+= m_arguments[ m_arguments.Length-1];

			if(this.Listener != null && m_clientSide)
			{
				if(m_callbackLang == ScriptLanguage.VBScript)
				{
					// An empty VBScript block is emitted ahead of the listener code only when the
					// callback language is VBScript.
					ret						+= "\n<SCRIPT LANGUAGE=\"VBScript\">\n</SCRIPT>\n";
				}
				int i = 0;
				Hashtable sortByLang		= new Hashtable();
				for(i = 0; i < this.Listener.Count; i++)
				{
					CIMEventDelegate listener   = (CIMEventDelegate)this.Listener[i];
					if(listener != null)
					{
			// sort code by language
						if(sortByLang[listener.Language] != null)
						{
							((ArrayList)sortByLang[listener.Language]).Add(listener);
						}
						else
						{
							ArrayList lanG = new ArrayList();
							lanG.Add(listener);
							sortByLang[listener.Language] = lanG;
						}

						// A listener's own function text is emitted only when GenerateListenerCode
						// is true. The dispatcher still gets a call to it either way.
						if(this.m_generateListenerCode)
						{
							listener.Arguments  = m_arguments;
							ret			+= "\n" + listener.ToString() + "\n";
						}
						defF.Code		+= "\n" + sq.getFuncCall(listener.Name, args);
					}
				}

				defF.Code				+= CodeTrail;		// add to our main delegate.

				// Mouse movement anywhere over the map calls the dispatcher with the browser event
				// and the map element.
				this.setAttribute("onmousemove", sq.getFuncCall(defF.Name, "event, this"));

				for(i = this.Count - 1; i > -1; i --)
				{
					CIMShape shape				= (CIMShape)this[i];
					
					string argumentsF			= "event, ";

					// Builds the call arguments for this shape. With the default names and a shape
					// at row 2, column 3, this gives "event, this,2,3,PVCMOUSE_EVENT" once the
					// trailing comma is trimmed.
					for(int j = 0; j < m_arguments.Length; j++)
					{
						if(m_arguments[j].ToLower().IndexOf("this_ref") == 0)
						{
							argumentsF			+= "this,";
						}
						if(m_arguments[j].ToLower().IndexOf("row") == 0)
						{
							argumentsF			+= shape.row + ",";
						}
						if(m_arguments[j].ToLower().IndexOf("column") == 0)
						{
							argumentsF			+= shape.column + ",";
						}
						if(m_arguments[j].ToLower().IndexOf("event_name") == 0)
						{
							argumentsF			+= "PVCMOUSE_EVENT,";
						}
					}
					argumentsF					= argumentsF.TrimEnd(new char[] { ',' });

					// Makes the layer id specific to the item. A Gantt primitive with tag
					// TIME_ENTRY_INDEX set to 4 on layer "L1" gives "L1-4". A Pareto DataPoint
					// gets "P" appended and a Pareto Box gets "B".
					string LayerID				= shape.LayerID;
					if(shape.Value is Primitive)
					{
						Primitive p				= (Primitive)shape.Value;
						if(p.Chart == ChartType.GanttChart && p.Tags != null &&
							p.Tags.ContainsKey("TIME_ENTRY_INDEX"))
						{
							LayerID				+= "-" + p.Tags["TIME_ENTRY_INDEX"].ToString();
						}
					}

					if(shape.Value is DataPoint)
					{
						if(((DataPoint)shape.Value).Chart == ChartType.ParetoChart)
						{
							LayerID		+= "P";
						}
					}
					else if(shape.Value is Box)
					{
						if(((Box)shape.Value).Chart == ChartType.ParetoChart)
						{
							LayerID		+= "B";
						}
					}
					if((m_eventMask & CIMEventDelegate.MOUSE_CLICKED) > 0)
					{
						int p			  = -1;
						string buf		  = argumentsF;
						// The PVCMOUSE_EVENT placeholder is replaced with the quoted event name,
						// and the layer id is appended as the last argument. Each branch starts
						// from argumentsF, which still holds the placeholder.
						if( (p = buf.IndexOf("PVCMOUSE_EVENT")) > -1)
						{
							// For example, for "event, this,2,3,PVCMOUSE_EVENT" no comma follows
							// the placeholder, so q is -1 and tmp2 is empty. The result is "event,
							// this,2,3,'MOUSE_CLICKED'", and ",'L1'" is appended after it.
							int q		  = buf.IndexOf(',', p);
							string tmp	  = buf.Substring(0, p);
							string tmp2	  = q > 0 ? buf.Substring(q) : "";
							buf			  = tmp + "'MOUSE_CLICKED'" + tmp2;
						}
						buf							= buf.TrimEnd(new char[] { ',' });
						shape.setAttribute("onclick", sq.getFuncCall(defF.Name, buf + ",'" + LayerID + "'"));
					}
					if((m_eventMask & CIMEventDelegate.MOUSE_DOUBLECLICKED) > 0)
					{
						int p			  = -1;
						string buf		  = argumentsF;
						if( (p = buf.IndexOf("PVCMOUSE_EVENT")) > -1)
						{
							int q		  = buf.IndexOf(',', p);
							string tmp	  = buf.Substring(0, p);
							string tmp2	  = q > 0 ? buf.Substring(q) : "";
							buf			  = tmp + "'MOUSE_DOUBLECLICKED'" + tmp2;
						}
						buf							= buf.TrimEnd(new char[] { ',' });
						shape.setAttribute("ondblclick", sq.getFuncCall(defF.Name, buf + ",'" + LayerID + "'"));
					}
					if((m_eventMask & CIMEventDelegate.MOUSE_OVER) > 0)
					{
						int p			  = -1;
						string buf		  = argumentsF;
						if( (p = buf.IndexOf("PVCMOUSE_EVENT")) > -1)
						{
							int q		  = buf.IndexOf(',', p);
							string tmp	  = buf.Substring(0, p);
							string tmp2	  = q > 0 ? buf.Substring(q) : "";
							buf			  = tmp + "'MOUSE_OVER'" + tmp2;
						}
						buf							= buf.TrimEnd(new char[] { ',' });
						shape.setAttribute("onmouseover", sq.getFuncCall(defF.Name, buf + ",'" + LayerID + "'"));
					}
					if((m_eventMask & CIMEventDelegate.MOUSE_OUT) > 0)
					{
						int p			  = -1;
						string buf		  = argumentsF;
						if( (p = buf.IndexOf("PVCMOUSE_EVENT")) > -1)
						{
							int q		  = buf.IndexOf(',', p);
							string tmp	  = buf.Substring(0, p);
							string tmp2	  = q > 0 ? buf.Substring(q) : "";
							buf			  = tmp + "'MOUSE_OUT'" + tmp2;
						}
						// This branch writes its result back into argumentsF. It is the last
						// branch for the shape, and argumentsF is rebuilt for the next shape, so
						// the earlier branches are unaffected.
						argumentsF					= buf.TrimEnd(new char[] { ',' });

						shape.setAttribute("onmouseout", sq.getFuncCall(defF.Name, argumentsF + ",'" + LayerID + "'"));
					}
				}
			}

			// Reverses the child order before the base class writes the children out.
			this.Reverse();

			ret						+= base.ToString();

			return ret;
		}
	}//class CIMMap

	/// <summary>
	/// Orders shapes by their primitive's Value, read as a double with the current culture. Text
	/// that does not parse reads as 0. Pairs where either side is not a CIMShape holding a
	/// Primitive compare as equal. For example, "12.5" against "3" returns 1.
	/// </summary>
	internal sealed class CIMShapeComparer : IComparer
	{
		#region IComparer Members

		int IComparer.Compare(object x, object y)
		{
			CIMShape cimX = x as CIMShape;
			CIMShape cimY = y as CIMShape;
			if(cimX != null && cimY != null)
			{
				Infragistics.UltraChart.Core.Primitives.Primitive primX = cimX.Value as Infragistics.UltraChart.Core.Primitives.Primitive;
				Infragistics.UltraChart.Core.Primitives.Primitive primY = cimY.Value as Infragistics.UltraChart.Core.Primitives.Primitive;
				if(primX != null && primY != null)
				{
					double v1 = 0, v2 = 0;
					double.TryParse(primX.Value.ToString(), System.Globalization.NumberStyles.Any, null, out v1);
					double.TryParse(primY.Value.ToString(), System.Globalization.NumberStyles.Any, null, out v2);
					if(v1 < v2)
					{
						return -1;
					}
					else if(v1 == v2)
					{
						return 0;
					}
					else if(v1 > v2)
					{
						return 1;
					}
				}
			}
			return 0;
		}

		#endregion
	}
}
