/*
 * Empty control hidden from the toolbox; the chart designer registers this namespace's tag prefix
 * through its type.
 */
namespace Infragistics.UltraChart.Data
{
    using System.ComponentModel;
    using System.Web.UI;
    using Infragistics.UltraChart.Resources.Appearance;

    [ToolboxItem(false)]
    internal class _PlaceHolder : Control
    {
    }
}
