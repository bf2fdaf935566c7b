/*
 * Lists seven named values, CTT100 through CTT2000, for use elsewhere in Rem.
 */
namespace Rem
{
	public enum CurrentTransformerTransmission
	{
		CTT100,
		CTT200,
		CTT300,
		CTT500,
		CTT600,
		CTT1000,
		CTT2000
	}
}
