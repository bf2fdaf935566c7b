/*
 * Combinable flags on bits 7 down to 2, one bit per quantity.
 */
using System;

namespace Rem
{
	[Flags]
	public enum Measure
	{
		Voltage					= 1 << 7,
		Current					= 1 << 6,
		Power					= 1 << 5,
		ReactivePower			= 1 << 4,
		Frequency				= 1 << 3,
		Energy					= 1 << 2
	}
}
