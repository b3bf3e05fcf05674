// Plain stand-in for the chart engine core (a renderer, not rebuilt): the exceptions that the
// chart control throws and catches.
using System;

namespace Infragistics.UltraChart.Shared.Exceptions
{
	public class PathInvalidException : Exception
	{
		public PathInvalidException(string message) : base(message) { }
	}

	public class ImageStoreException : Exception
	{
		public ImageStoreException(string message, Exception inner) : base(message, inner) { }
	}
}
