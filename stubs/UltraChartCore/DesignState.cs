// Plain stand-in for the chart engine core (a renderer, not rebuilt): its design and state
// helpers: the view state of the chart control (UltraWebChartDVS, DVS), the preset serializer,
// the layout dialog, the about box and the designer's action list. View state and presets are
// the control's public settings of plain types (text, numbers, enums, colours), reached by
// dotted property paths through its appearance objects.
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.WebUI.Shared
{
	/// <summary>Reads and writes a control's settings by dotted property path.</summary>
	public class DVS
	{
		private const int MaxDepth = 5;

		public static object DigAndGetProperty(string path, object target)
		{
			object owner;
			PropertyInfo pi = Dig(path, target, out owner);
			return pi == null ? null : pi.GetValue(owner, null);
		}

		public static object DigAndSetProperty(string path, object target, object value)
		{
			object owner;
			PropertyInfo pi = Dig(path, target, out owner);
			if (pi == null || !pi.CanWrite)
				return null;
			if (value != null && !pi.PropertyType.IsInstanceOfType(value))
			{
				TypeConverter tc = TypeDescriptor.GetConverter(pi.PropertyType);
				value = tc.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value);
			}
			pi.SetValue(owner, value, null);
			return value;
		}

		private static PropertyInfo Dig(string path, object target, out object owner)
		{
			owner = target;
			string[] names = path.Split('.');
			for (int i = 0; i < names.Length; i++)
			{
				if (owner == null)
					return null;
				PropertyInfo pi = owner.GetType().GetProperty(names[i], BindingFlags.Public | BindingFlags.Instance);
				if (pi == null || pi.GetIndexParameters().Length > 0)
					return null;
				if (i == names.Length - 1)
					return pi;
				owner = pi.GetValue(owner, null);
			}
			return null;
		}

		/// <summary>Every plain-typed read/write setting below target, by path.</summary>
		internal static Hashtable Collect(object target, Type stopAt)
		{
			Hashtable values = new Hashtable();
			Collect(target, "", values, 0, stopAt, new ArrayList());
			return values;
		}

		private static void Collect(object target, string prefix, Hashtable values, int depth, Type stopAt, ArrayList seen)
		{
			if (target == null || depth > MaxDepth || seen.Contains(target))
				return;
			seen.Add(target);
			foreach (PropertyInfo pi in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (pi.GetIndexParameters().Length > 0 || !pi.CanRead)
					continue;
				if (stopAt != null && pi.DeclaringType.IsAssignableFrom(stopAt) && depth == 0)
					continue;
				object v;
				try { v = pi.GetValue(target, null); }
				catch (Exception) { continue; }
				if (IsPlain(pi.PropertyType))
				{
					if (pi.CanWrite)
						values[prefix + pi.Name] = v;
				}
				else if (v != null && pi.PropertyType.Namespace != null && pi.PropertyType.Namespace.StartsWith("Infragistics"))
				{
					Collect(v, prefix + pi.Name + ".", values, depth + 1, stopAt, seen);
				}
			}
		}

		internal static bool IsPlain(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Color) || t == typeof(DateTime) || t == typeof(decimal);
		}
	}

	/// <summary>Keeps the chart's settings as they were at OnInit; view state holds the changes since.</summary>
	public class UltraWebChartDVS
	{
		private Hashtable snapshot = new Hashtable();

		public void TakeSnapshotOfState(System.Web.UI.Control control)
		{
			this.snapshot = DVS.Collect(control, typeof(System.Web.UI.WebControls.DataBoundControl));
		}

		public object GetChangesSinceLastSnapshot(System.Web.UI.Control control)
		{
			Hashtable now = DVS.Collect(control, typeof(System.Web.UI.WebControls.DataBoundControl));
			Hashtable changes = new Hashtable();
			foreach (DictionaryEntry e in now)
			{
				if (!this.snapshot.ContainsKey(e.Key) || !object.Equals(this.snapshot[e.Key], e.Value))
					changes[e.Key] = e.Value;
			}
			return changes.Count == 0 ? null : changes;
		}

		public void LoadViewState(System.Web.UI.Control control, object state)
		{
			Hashtable changes = state as Hashtable;
			if (changes == null)
				return;
			foreach (DictionaryEntry e in changes)
			{
				try { DVS.DigAndSetProperty((string)e.Key, control, e.Value); }
				catch (Exception) { }
			}
		}
	}

	/// <summary>Shows the licence that a licensed component holds.</summary>
	public class AboutDialog : Form
	{
		public AboutDialog(IUltraLicensedComponent component)
		{
			this.Text = "About";
			Label label = new Label();
			label.Dock = DockStyle.Fill;
			label.Text = component.License == null ? "No licence" : "Licensed component: " + component.License.LicenseKey;
			this.Controls.Add(label);
		}
	}
}

namespace Infragistics.WebUI.Util.Serialization
{
	using Infragistics.WebUI.Shared;

	public interface ISupportPresetSerialization
	{
		XmlDocument FilterDocument { get; }
	}

	/// <summary>
	/// Writes a control's settings to a preset (an XML file of property paths and values) and
	/// reads them back. Where the control's FilterDocument names properties, only those are kept.
	/// </summary>
	public class Serializer
	{
		public static void SavePreset(object control, string filePath, string name, string desc, PresetType presetType)
		{
			using (StreamWriter w = new StreamWriter(filePath))
				SavePreset(control, w, name, desc, presetType);
		}

		public static void SavePreset(object control, Stream stream, string name, string desc, PresetType presetType)
		{
			StreamWriter w = new StreamWriter(stream);
			SavePreset(control, w, name, desc, presetType);
			w.Flush();
		}

		public static void SavePreset(object control, TextWriter tw, string name, string desc, PresetType presetType)
		{
			XmlTextWriter x = new XmlTextWriter(tw);
			x.Formatting = Formatting.Indented;
			x.WriteStartElement("Preset");
			x.WriteAttributeString("Name", name);
			x.WriteAttributeString("Description", desc);
			x.WriteAttributeString("Type", presetType.ToString());
			Hashtable values = DVS.Collect(control, typeof(System.Web.UI.WebControls.DataBoundControl));
			ArrayList keys = new ArrayList(values.Keys);
			keys.Sort();
			foreach (string key in keys)
			{
				if (!Allowed(control, key) || values[key] == null)
					continue;
				object v = values[key];
				x.WriteStartElement("Property");
				x.WriteAttributeString("Name", key);
				x.WriteAttributeString("Value", TypeDescriptor.GetConverter(v.GetType()).ConvertToInvariantString(v));
				x.WriteEndElement();
			}
			x.WriteEndElement();
			x.Flush();
		}

		public static void LoadPreset(object control, string filePath, bool reset)
		{
			using (StreamReader r = new StreamReader(filePath))
				LoadPreset(control, r, reset);
		}

		public static void LoadPreset(object control, Stream stream, bool reset)
		{
			LoadPreset(control, new StreamReader(stream), reset);
		}

		public static void LoadPreset(object control, TextReader tr, bool reset)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(tr);
			foreach (XmlElement p in doc.SelectNodes("/Preset/Property"))
			{
				string key = p.GetAttribute("Name");
				if (!Allowed(control, key))
					continue;
				try { DVS.DigAndSetProperty(key, control, p.GetAttribute("Value")); }
				catch (Exception) { }
			}
		}

		private static bool Allowed(object control, string key)
		{
			ISupportPresetSerialization s = control as ISupportPresetSerialization;
			XmlDocument filter = s == null ? null : s.FilterDocument;
			if (filter == null || filter.DocumentElement == null)
				return true;
			foreach (XmlNode n in filter.DocumentElement.SelectNodes("//*[@Name]"))
			{
				string name = ((XmlElement)n).GetAttribute("Name");
				if (key == name || key.StartsWith(name + "."))
					return true;
			}
			return false;
		}
	}
}

namespace Infragistics.UltraChart.Resources.Editor
{
	using Infragistics.WebUI.Util.Serialization;

	/// <summary>Saves the chart's layout to a preset file and loads one.</summary>
	public class LayoutWizard
	{
		private IComponent component;

		public static LayoutWizard Create() { return new LayoutWizard(); }

		public IComponent Component
		{
			get { return this.component; }
			set { this.component = value; }
		}

		public void ShowDialog()
		{
			if (this.component == null)
				return;
			DialogResult save = MessageBox.Show("Yes saves the chart's layout to a file, No loads one.", "Chart layout", MessageBoxButtons.YesNoCancel);
			if (save == DialogResult.Yes)
			{
				SaveFileDialog d = new SaveFileDialog();
				d.Filter = "Layout (*.xml)|*.xml";
				if (d.ShowDialog() == DialogResult.OK)
					Serializer.SavePreset(this.component, d.FileName, Path.GetFileNameWithoutExtension(d.FileName), "", PresetType.All);
			}
			else if (save == DialogResult.No)
			{
				OpenFileDialog d = new OpenFileDialog();
				d.Filter = "Layout (*.xml)|*.xml";
				if (d.ShowDialog() == DialogResult.OK)
					Serializer.LoadPreset(this.component, d.FileName, false);
			}
		}
	}

	/// <summary>The designer's smart-tag list; it holds no items of its own.</summary>
	public class UltraChartDesignerActionList : DesignerActionList
	{
		public UltraChartDesignerActionList(IComponent component) : base(component) { }
	}
}
