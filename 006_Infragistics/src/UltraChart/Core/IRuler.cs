/*
 * Joins the advance axis contracts with tickmark members and adds a read-only genre and Type.
 */
using System;
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.UltraChart.Core
{
    public interface IRuler : IAdvanceAxis, IOperate, System.Collections.IComparer, IScrollScaleWindow, IMapWindow, IMapLog, IRangeType, ITickmark
    {
        RulerGenre Genre
        { get; }

        Type Type
        { get; }
    }
}
