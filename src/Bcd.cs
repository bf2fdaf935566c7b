using System;

namespace Rem
{		
	/// <summary>
	/// Capsula de las funciones de Bcd y Dec
	/// </summary>
	public static class Bcd
	{					
		/// <summary>
		/// Convierte de Dec a Bcd por cada valor
		/// </summary>
		/// <param name="value">Valor decimal</param>
		/// <returns>Valor en Bcd</returns>
        public static byte FromDec(int value)
        {			
            if ((value>=0) && (value<=99)) 
            {
                // Tens go in the high nibble, units in the low one; 47 gives 0x47.
                byte result = (byte) (((value / 10) << 4) | (value % 10));
                return result;
            } 
			else 
			{
				throw new ArgumentOutOfRangeException("value");
			} // end if
		} // end fromdec function	
		
		/// <summary>
		/// Convierte de Bcd a Dec por cada byte
		/// </summary>
		/// <param name="value">Valor en Bcd</param>
		/// <returns>Valor en Dec</returns>
		public static int ToDec (byte value)
		{
			// Both nibbles must be 0-9, so 0x3A throws rather than give 40.
			if (((value>>4)<10) && ((value & 0x0F)<10)) 
			{
				int result = (value>>4)*10 + (value & 0x0F);
				return result;
			}
			else 
			{
				throw new ArgumentOutOfRangeException("value");
			} // end if
		} // end todec function									

		/// <summary>
		/// Convertidor Dec a Bcd para 32 bits
		/// </summary>
		/// <param name="value">32 bits en valor decimal</param>
		/// <returns>Valor en Bcd</returns>
		public static int FromDecInt32 (int value)
		{
			if ((value>=0) && (value <= 99999999)) 
			{		
				// Splits the value into four two-digit groups, least significant first, one per
				// output byte.
				int oct_1 = value%100;
				value /= 100;											
				int oct_2 = value%100;
				value /= 100;											
				int oct_3 = value%100;
				value /= 100;											
				int oct_4 = value%100;

				// Each group becomes one packed-decimal byte; 12345678 gives 0x12345678. Values
				// from 80000000 set the sign bit of the int.
				int data32 = ((( oct_4/10)<<4) | (oct_4%10))<<24 |
							 ((( oct_3/10)<<4) | (oct_3%10))<<16 |
							 ((( oct_2/10)<<4) | (oct_2%10))<<8 |
							 ((( oct_1/10)<<4) | (oct_1%10));
				return data32;
			}
			else 
			{
				throw new ArgumentOutOfRangeException("value");
			} // end if
		} // end fromdec 32 bits
	} // end Bcd
} // end namespace
