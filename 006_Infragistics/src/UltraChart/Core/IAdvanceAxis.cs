/*
 * Merges arithmetic, comparison, scroll-and-scale, mapping, log and range contracts into one axis
 * interface, and adds a ruler type and a zero value.
 */
using System.Collections;

using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Core
{
    public interface IAdvanceAxis : IOperate, System.Collections.IComparer, IScrollScaleWindow, IMapWindow, IMapLog, IRangeType
    {
        NumericAxisType RulerType
        { get; set; }

        object Zero
        { get; }

    }
}
