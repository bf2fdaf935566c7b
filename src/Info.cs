using System;
using System.ComponentModel;

namespace Rem
{	
	/// <summary>
	/// Capsula por la clase de informanción del dispositivo
	/// </summary>	
	public class Info
	{				
		#region Miembros de la clase Info
		/// <summary>
		/// Atributos de la clase Info
		/// </summary>
		private int savedRecords;						//Numero de registros guardados			
		private	bool isRegistering;						//Estado del de registro		
		private	int ramUsage;							//Uso de memoria RAM
		private	DateTime lastCalibrationDate;			//Fecha de la última calibración
		private int ramPages;							//Número de páginas de memoria RAM
		private string serialNumber;					//Números de serie del REM211		
		private byte [] binaryRepresentation;			//Representació binaria de la información

		#endregion	  // end region miembros de la clase Info

		#region Properties
		/// <summary>
		/// Numero de registros guardados		
		/// </summary>
		[DescriptionAttribute("Number of saved records"),
		 CategoryAttribute("Settings")]
		public int SavedRecords
		{
			get
			{
				return savedRecords;
			}
		} // end savedrecords property

		/// <summary>
		/// Estado del de registro
		/// </summary>
		[DescriptionAttribute("Indicates if recorder is registering at the time"),
		CategoryAttribute("Settings")]
		public bool IsRegistering 
		{
			get
			{
				return isRegistering;
			}
		} // end Isregistering property

		/// <summary>
		/// Propiedad de solo lectura que indica el procentaje de uso de la memoria RAM.
		/// </summary>
		[DescriptionAttribute("Indicates actual RAM memory usage in percent"),
		CategoryAttribute("Settings")]
		public int RamUsage 
		{
			get
			{
				return ramUsage;
			}
		} // end ramusage property

		/// <summary>
		/// Fecha de la última calibración
		/// </summary>
		[DescriptionAttribute("Last calibration date"),
		CategoryAttribute("Settings")]
		public DateTime LastCalibrationDate 
		{
			get
			{
				return lastCalibrationDate;
			}
		} // enf lastcaliration property

		/// <summary>
		/// Cantidad de páginas de ram 
		/// </summary>
		[DescriptionAttribute("Indicates the number of pages in RAM memory (each one 512kB)"),
		CategoryAttribute("Settings")]
		public int RamPages
		{
			get
			{
				return ramPages;
			}
		} // end ram property

		/// <summary>
		/// Cantidad de memoria RAM
		/// </summary>
		[DescriptionAttribute("Indicates number memory space in RAM memory in bytes"),
		CategoryAttribute("Settings")]
		public int Ram
		{
			get 
			{
				// Each page is 512 KiB, so 6 pages give 3145728 bytes; int overflows from 4096
				// pages up.
				return (ramPages*512*1024);
			}
		} // end Ram property
		
		/// <summary>
		/// Número de Serie
		/// </summary>
		[DescriptionAttribute("Serial number of recorder"),
		CategoryAttribute("Settings")]
		public string SerialNumber 
		{
			get 
			{
				return serialNumber;
			}
		} // end SerialNumber property

		/// <summary>
		/// Indica el modelo de instrumento
		/// </summary>
		public Device Device 
		{
			get
			{				
				// Any page count other than 6 or 12, including 0 from the default constructor,
				// reports REM211.
				Device deviceType = Device.REM211;
				switch (ramPages)
				{
					case 6:
						deviceType = Device.REM211;
						break;
					case 12:
						deviceType = Device.REM221;
						break;
				} // end switch

				return deviceType;
			} // end get
		} // end Device property

		#endregion	// end region properties
		
		#region Métodos Info
		/// <summary>
		/// Contructor de info. Incializa todos los parámetros.
		/// </summary>
		public Info()
		{						
			savedRecords=0;
			isRegistering=false;
			ramUsage=0;
			lastCalibrationDate = new DateTime(2000,1,1);			
			ramPages = 0;
			serialNumber = String.Empty;
		} // end contructor

		/// <summary>
		/// Constructor utilizado para elaborar un objeto Info a partir de un array de bytes
		/// </summary>
		/// <param name="info">Array de bytes del que se extraera la información. Debe tener al menos 38 bytes de longitud.</param>
		public Info (byte[] info)
		{
			// The array is kept as given, so Get returns that same array and later changes to it
			// show through.
			binaryRepresentation = info;
			
			// Obtengo información de array
			// =============================
			// >>>>> Número de registros guardados en memoria:
			savedRecords = (info[2]<<16)+(info[1]<<8)+(info[0]<<0);	
			// >>>>> Estado actual:
			isRegistering = (info[3]==0x80) ? true : false;			
			// >>>>> Uso de RAM:
			ramUsage = info[4];
			// >>>>> Fecha de última calibración del dispositivo
			lastCalibrationDate = new DateTime(2000+Bcd.ToDec(info[7]),Bcd.ToDec(info[6]),Bcd.ToDec(info[5]));
			// >>>>> Cantidad de páginas de RAM
			ramPages = info[8];
			// Bytes 9-37 are read, so the array needs at least 38 bytes or indexing throws.
			char[] serial = new char[29] ;
			for (uint datapoint = 0; datapoint< serial.Length; datapoint ++)
			{
				serial[datapoint]=System.Convert.ToChar(info[9+datapoint]);
			} // end for
			// Only the first 27 of the 29 characters read are kept as the serial number.
			serialNumber = new String(serial).Substring(0,27);									
		} // end constructor
	
		/// <summary>
		/// Retorna el valor Info incluido por el constructor
		/// </summary>
		/// <returns>Array de bytes</returns>
		public byte[] Get()
		{
			return binaryRepresentation;
		} // end get
		#endregion // fin region metodos
	} // next info class

} // end namespace
