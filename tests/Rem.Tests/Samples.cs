using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Rem.Tests
{
	/// <summary>
	///		Byte images laid out as the library reads them, with the values worked out by hand in
	///		the tests.
	/// </summary>
	static class Samples
	{
		/// <summary>
		///		Seconds interval of 1 s, voltage, current, both powers and frequency, ratio
		///		CTT1000 (2.0): 26-byte records.
		/// </summary>
		public const Measure SecondsMeasure = Measure.Voltage | Measure.Current | Measure.Power | Measure.ReactivePower | Measure.Frequency;

		/// <summary>
		///		The 123 configuration bytes: description padded with spaces; condition 1 Voltage
		///		10..200, condition 2 Current -5..300; ratio CTT1000; start 2026-12-14 08:15:30;
		///		stop off; resolutions active 2, off, active 1, off.
		/// </summary>
		public static byte[] Configuration(byte sampling, Measure measure, MeasureType measureType)
		{
			byte[] c = new byte[123];
			byte[] description = Enumerable.Repeat((byte)' ', 60).ToArray();
			Text("Test session").CopyTo(description, 0);
			description.CopyTo(c, 0);
			c[60] = sampling;
			new byte[] { 10, 0, 5, 0x80, 200, 0, 0x2C, 0x01, 1, 2, 5 }.CopyTo(c, 61);
			new byte[] { 0x30, 0x15, 0x08, 0x14, 0x12, 0x26, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }.CopyTo(c, 72);
			new byte[] { 0x02, 0x80, 0x01, 0x80 }.CopyTo(c, 84);
			c[88] = (byte)((int)measure | (int)measureType);
			return c;
		}

		/// <summary>
		///		2026-12-14 08:15:SS.500, phases 230/231/256 V, 10/20/2 A, 2.0/-4.0/128.0 P,
		///		1.0/2.0/-128.0 Q, 50.00 Hz.
		/// </summary>
		public static byte[] SecondsRecord(byte second)
		{
			return new byte[] { second, 0x15, 0x08, 0x94, 0x12, 0x26,
				0xE6, 0xE7, 0x00, 0x04,
				0x05, 0x0A, 0x01, 0x00,
				0x22,
				0x04, 0x08, 0x00, 0x10,
				0x02, 0x04, 0x00, 0x10,
				0x88, 0x13, 0x00 };
		}

		public const string SecondsPrnHeader = "\"Nr\";\"Data i czas\";\"Flagi\";\"UL1ch\";\"UL2ch\";\"UL3ch\";\"IL1ch\";\"IL2ch\";\"IL3ch\";\"PL1ch\";\"PL2ch\";\"PL3ch\";\"QL1ch\";\"QL2ch\";\"QL3ch\";\"fch\";\"PFL1ch\";\"PFL2ch\";\"PFL3ch\";\"tgL1ch\";\"tgL2ch\";\"tgL3ch\";\"SL1ch\";\"SL2ch\";\"SL3ch\";\"P3F\";\"Q3F\"";

		public static string SecondsPrnLine(int second)
		{
			return "26-12-14 08:15:" + second + ".500;    ;230;231;256;10;20;2;2.0;-4.0;128.0;1.0;2.0;-128.0;50.00;0.87;-0.87;-1.00;0.5;-0.5;-1.0;2.3;4.6;0.5;126.0;-125.0;";
		}

		/// <summary>
		///		Serial number, calibration 2024-06-15, 12 RAM pages, 42 % used, registering.
		/// </summary>
		public static byte[] Info(int savedRecords)
		{
			byte[] info = new byte[38];
			info[0] = (byte)savedRecords;
			info[1] = (byte)(savedRecords >> 8);
			info[2] = (byte)(savedRecords >> 16);
			new byte[] { 0x80, 42, 0x15, 0x06, 0x24, 12 }.CopyTo(info, 3);
			Text("ABCDEFGHIJKLMNOPQRSTUVWXYZ012").CopyTo(info, 9);
			return info;
		}

		/// <summary>
		///		Info, configuration, records, six BCD time bytes (2026-12-14 08:15:00) and the
		///		record count, low first.
		/// </summary>
		public static byte[] R2x(byte[] configuration, params byte[][] records)
		{
			MemoryStream r2x = new MemoryStream();
			r2x.Write(Info(records.Length), 0, 38);
			r2x.Write(configuration, 0, 123);
			foreach (byte[] record in records)
				r2x.Write(record, 0, record.Length);
			r2x.Write(new byte[] { 0x00, 0x15, 0x08, 0x14, 0x12, 0x26, (byte)records.Length, (byte)(records.Length >> 8), (byte)(records.Length >> 16) }, 0, 9);
			return r2x.ToArray();
		}

		public static byte[] Text(string text)
		{
			return text.Select(c => (byte)c).ToArray();
		}

		public static void InTemporaryFolder(Action<string> test)
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				test(folder);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		public static void UseInvariantCulture()
		{
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
		}
	}
}
