// Plain stand-in for the chart engine core (a renderer, not rebuilt): its design-time side,
// the type editors, dialogs and proxies that the chart control's designer and attributes name.
// The proxies load the separate design assembly by name through reflection; where that assembly
// is missing they report Error and the load failure's Message.
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;
using Infragistics.UltraChart.Resources;

namespace Infragistics.WebUI.Design
{
	[AttributeUsage(AttributeTargets.Class)]
	public class IntellisenseTargetNamespaceAttribute : Attribute
	{
		private string ns;
		public IntellisenseTargetNamespaceAttribute(string ns) { this.ns = ns; }
		public string Namespace { get { return this.ns; } }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class ClientSideEventArgumentsAttribute : Attribute
	{
		private string arguments;
		public ClientSideEventArgumentsAttribute(string arguments) { this.arguments = arguments; }
		public string Arguments { get { return this.arguments; } }
	}

	public interface IGetClientSideEvents
	{
		object GetClientSideEvents();
		string GetClientSideControlName();
	}

	public interface IProvideDesignTimeHtml
	{
		string GetDesignTimeHtml();
	}
}

namespace Infragistics.UltraChart.Resources.Editor
{
	public class LineThicknessEditor : UITypeEditor { }
	public class LineCapStyleEditor : UITypeEditor { }
	public class LineStyleEditor : UITypeEditor { }
	public class OpacityEditor : UITypeEditor { }
	public class ChartTypeEditor : UITypeEditor { }
	public class View3DEditor : UITypeEditor { }
	public class GridEditor : UITypeEditor { }

	/// <summary>Loads a type of a named assembly and makes an instance of it by reflection.</summary>
	public class DesignAssemblyProxy : IDisposable
	{
		private object instance;
		private string message = "";

		protected DesignAssemblyProxy() { }

		/// <summary>Makes the instance with the constructor of typeName that takes types, or,
		/// when factory is given, with that static method of typeName.</summary>
		protected void Create(string assemblyName, string typeName, string factory, Type[] types, object[] args)
		{
			try
			{
				Assembly asm = Assembly.Load(assemblyName);
				Type t = asm.GetType(typeName, true);
				if (factory != null)
				{
					MethodInfo mi = t.GetMethod(factory, BindingFlags.Public | BindingFlags.Static, null, types, null);
					if (mi == null)
						throw new MissingMethodException(typeName, factory);
					this.instance = mi.Invoke(null, args);
				}
				else
				{
					ConstructorInfo ci = t.GetConstructor(types ?? Type.EmptyTypes);
					if (ci == null)
						throw new MissingMethodException(typeName, ".ctor");
					this.instance = ci.Invoke(args ?? new object[0]);
				}
				if (this.instance == null)
					this.message = typeName + " gave no instance.";
			}
			catch (Exception ex)
			{
				this.instance = null;
				this.message = (ex is TargetInvocationException && ex.InnerException != null) ? ex.InnerException.Message : ex.Message;
			}
		}

		protected object Call(string method, params object[] args)
		{
			return this.instance.GetType().InvokeMember(method, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, this.instance, args);
		}

		public bool Error { get { return this.instance == null; } }
		public string Message { get { return this.message; } }
		public object Instance { get { return this.instance; } }

		public void Dispose()
		{
			IDisposable d = this.instance as IDisposable;
			if (d != null)
				d.Dispose();
		}
	}

	public class ChartWizardProxy : DesignAssemblyProxy
	{
		public ChartWizardProxy(string assemblyName)
		{
			Create(assemblyName, "Infragistics.UltraChart.Design.ChartWizard", null, Type.EmptyTypes, null);
		}

		public void ShowDialog(IChartComponent component, bool outOfBox)
		{
			Call("ShowDialog", component, outOfBox);
		}
	}

	public class ChartDesignerDialogProxy : DesignAssemblyProxy
	{
		public ChartDesignerDialogProxy(string assemblyName, Type[] types, object[] args)
		{
			Create(assemblyName, "Infragistics.UltraChart.Design.ChartDesignerDialog", null, types, args);
		}

		public void ShowDialog()
		{
			Call("ShowDialog");
		}
	}

	public class DesignHelperProxy : DesignAssemblyProxy
	{
		public DesignHelperProxy(string assemblyName, string typeName, string factory, Type[] types, object[] args)
		{
			Create(assemblyName, typeName, factory, types, args);
		}

		public bool IsXMLNSAttributePresent
		{
			get { return (bool)this.Instance.GetType().GetProperty("IsXMLNSAttributePresent").GetValue(this.Instance, null); }
		}

		public void AddXMLNSTag() { Call("AddXMLNSTag"); }
		public void RemoveXMLNSTag() { Call("RemoveXMLNSTag"); }
	}
}
