// Plain stand-in for the chart engine core (a renderer, not rebuilt): the SWF value types that
// the Flash writer in ChartRender.cs packs (FT, BasicType) and the button state it opens and
// closes (BasicFlashDrawing). BasicType holds one value's bytes, most significant part first for
// bit fields (UBN, SBN) and low byte first for UI8/UI16/UI32, as the SWF format has them.
using System;
using System.Collections;
using System.Drawing;

namespace Infragistics.UltraChart.Render.Flash
{
	internal enum FT { UI8, UI16, UI32, UBN, SBN, RGB }

	internal class BasicType
	{
		private ArrayList byteArray = new ArrayList();
		private int size;
		private bool aligned;

		internal ArrayList ByteArray { get { return this.byteArray; } }

		/// <summary>Number of bits the value takes.</summary>
		internal int Size { get { return this.size; } }

		internal bool Aligned { get { return this.aligned; } }

		internal void SetAligned()
		{
			this.aligned = true;
			this.size = 0;
			this.byteArray.Clear();
		}

		internal void Set(FT type, long val)
		{
			this.byteArray.Clear();
			switch (type)
			{
				case FT.UI8: SetLowFirst(val, 1); break;
				case FT.UI16: SetLowFirst(val, 2); break;
				case FT.UI32: SetLowFirst(val, 4); break;
				default: throw new ArgumentException("a bit field needs its number of bits", "type");
			}
		}

		internal void Set(FT type, long val, int bitsNum)
		{
			this.byteArray.Clear();
			if (type != FT.UBN && type != FT.SBN)
			{
				Set(type, val);
				return;
			}
			// Two's complement in bitsNum bits for signed values; bytes most significant first,
			// the first byte holding the bits left over from whole bytes.
			long bits = bitsNum >= 64 ? val : val & ((1L << bitsNum) - 1);
			int count = (bitsNum + 7) / 8;
			for (int i = count - 1; i >= 0; i--)
				this.byteArray.Add((byte)(bits >> (i * 8)));
			this.size = bitsNum;
		}

		internal void Set(FT type, float val, int numOfBits)
		{
			// A signed 16.16 fixed-point field, as FlashElement.GetNumBits(float) measures it.
			Set(FT.SBN, (long)(int)(val * 65536), numOfBits);
		}

		internal void Set(FT type, Color val)
		{
			this.byteArray.Clear();
			this.byteArray.Add(val.R);
			this.byteArray.Add(val.G);
			this.byteArray.Add(val.B);
			if (type != FT.RGB)
				this.byteArray.Add(val.A);
			this.size = this.byteArray.Count * 8;
		}

		private void SetLowFirst(long val, int count)
		{
			for (int i = 0; i < count; i++)
				this.byteArray.Add((byte)(val >> (i * 8)));
			this.size = count * 8;
		}
	}

	/// <summary>Keeps whether a button (a clickable area of the movie) is open.</summary>
	internal class BasicFlashDrawing
	{
		private bool buttonOpen;

		internal void OpenButton() { this.buttonOpen = true; }

		internal void CloseButton() { this.buttonOpen = false; }
	}
}
