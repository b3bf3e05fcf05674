/*
 * Capability flags for primitives, each its own bit, so they can be OR-combined.
 */
namespace Infragistics.UltraChart.Core.Primitives
{
	public enum PCaps
	{
		None				=	0x00,
		HitTest				=	0x01,
		Skin				=	0x02,
		Tooltip				=	0x04,
		Top					=	0x08,
		Bottom				=	0x10,
		Exterior			=	0x20,

		InteractionPrimitive=	0x0400,
		
	}
}
