/*
 * Names the two device models, REM211 and REM221, as enum values.
 */
namespace Rem
{
	public enum Device
	{
		REM211,
		REM221
	}
}
