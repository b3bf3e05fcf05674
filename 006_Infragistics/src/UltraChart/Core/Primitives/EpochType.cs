using Infragistics.UltraChart.Core.Primitives;

namespace Infragistics.UltraChart.Core.Primitives
{
	// This is used to define the Epochs in the order of occurance within the 
	// SceneGraph i.e., it is a pre-filter more than a specification of the implemented 
	// interface.  Hence, they are not 1to1
	public enum EpochType
	{
		/// <summary>
		/// The order of the members matters: it follows the order in which epochs occur in the
		/// scene graph.
		/// </summary>
		None,

		DeviceInit,

		ObjectWise,
		FaceWise,

		FaceCullingOn,
		FaceCullingOff,

		WireframeOn,
		WireframeOff,

		DrawShadow,
		CalculateBB
	}
}
