/*
 * Empty control hidden from the toolbox; the designer registers this namespace's tag prefix
 * through its type.
 */
namespace Infragistics.UltraChart.Resources.Appearance
{
    using System.ComponentModel;
    using System.Web.UI;

    [ToolboxItem(false)]
    internal class _PlaceHolder : Control
    {
    }
}
