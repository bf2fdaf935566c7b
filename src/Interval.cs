/*
 * Two-value enum that chooses between seconds and minutes.
 */
namespace Rem
{
	public enum Interval
	{
		Seconds,
		Minutes
	}
}
