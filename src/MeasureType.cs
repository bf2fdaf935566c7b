/*
 * Combinable flags on bits 0 and 1, with None as zero.
 */
using System;

namespace Rem
{
	[Flags]
	public enum MeasureType
	{
		None					= 0,
		MinimumMaximum			= 1 << 0,
		Momentary				= 1 << 1
	}
}
