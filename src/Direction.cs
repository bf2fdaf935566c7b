/*
 * Two-value enum that tells whether an operation writes or reads.
 */
namespace Rem
{
	public enum Direction
	{
		Write,
		Read
	}
}
