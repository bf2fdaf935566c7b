/*
 * Connects to a recorder on the serial port given as the first argument, prints its info and
 * configuration, downloads all its records, saves them beside the second argument as .prn and
 * .r2x, then disconnects. Rem2xx reports everything through events, so the main thread blocks on
 * four ManualResetEvents that the handlers set. The steps must run in this order: Connect, wait
 * for the accumulator result or a NotConnected error, GetRecords, wait for TransmissionEnd, save
 * both files, Disconnect, and wait for Disconnected.
 */
using System;
using System.IO;
using System.Threading;

namespace Rem.Example
{
	/// <summary>
	///		Connects to a recorder, prints what it holds, downloads its records and saves them as
	///		PRN and R2X.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			// The exit codes are 2 for bad usage, 1 for a failed connection and 0 for success.
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Example.exe PORT OUTPUT");
				return 2;
			}
			ManualResetEvent connected = new ManualResetEvent(false);
			ManualResetEvent failed = new ManualResetEvent(false);
			ManualResetEvent received = new ManualResetEvent(false);
			ManualResetEvent disconnected = new ManualResetEvent(false);
			Rem2xx rem = new Rem2xx();
			rem.SerialPortName = args[0];
			rem.Connected += delegate
			{
				Info info = rem.Info;
				Configuration configuration = rem.Configuration;
				Console.WriteLine("Serial number:  " + info.SerialNumber.Trim());
				Console.WriteLine("Model:          " + info.Device);
				Console.WriteLine("Saved records:  " + info.SavedRecords);
				Console.WriteLine("RAM use:        " + info.RamUsage + " %");
				Console.WriteLine("Calibrated:     " + info.LastCalibrationDate.ToString("yyyy-MM-dd"));
				Console.WriteLine("Recorder time:  " + rem.DateTime.ToString("yyyy-MM-dd HH:mm:ss"));
				Console.WriteLine("Description:    " + configuration.Description.Trim());
				Console.WriteLine("Interval:       " + configuration.Interval + ", sampling " + configuration.Sampling);
				Console.WriteLine("Measures:       " + configuration.Measure + " (" + configuration.MeasureType + ")");
			};
			// The main thread waits on this event rather than on Connected, so the accumulator
			// line is printed before the download starts.
			rem.AccumulatorTestCompleted += delegate(object sender, Rem2xx.AccumulatorTestEventArgs e)
			{
				Console.WriteLine("Accumulator:    " + e.Voltage + " V");
				connected.Set();
			};
			rem.TransmissionError += delegate(object sender, Rem2xx.TransmissionErrorEventArgs e)
			{
				Console.WriteLine("Transmission error: " + e.TransmissionStatus);
				// Only NotConnected releases the main thread. Other errors are printed and left to
				// the library's own handling.
				if (e.TransmissionStatus == Rem2xx.TransmissionStatus.NotConnected)
					failed.Set();
			};
			rem.TransmissionProgressChanged += delegate(object sender, Rem2xx.TransmissionProgressChangedEventArgs e)
			{
				Console.WriteLine("Downloading:    " + e.Progress + " %");
			};
			rem.TransmissionEnd += delegate { received.Set(); };
			rem.Disconnected += delegate { disconnected.Set(); };

			rem.Connect();
			// WaitAny gives 1 when failed is set first. It has no timeout, so it waits until one
			// of the two events comes.
			if (WaitHandle.WaitAny(new WaitHandle[] { connected, failed }) == 1)
				return 1;
			rem.GetRecords();
			received.WaitOne();
			// ChangeExtension swaps or adds the extension, so "out" becomes "out.prn" and
			// "data.txt" becomes "data.prn".
			rem.SavePrn(Path.ChangeExtension(args[1], ".prn"));
			rem.SaveR2X(Path.ChangeExtension(args[1], ".r2x"));
			Console.WriteLine("Saved " + rem.Records.Count + " records to " + Path.ChangeExtension(args[1], ".prn") + " and " + Path.ChangeExtension(args[1], ".r2x"));
			rem.Disconnect();
			disconnected.WaitOne();
			return 0;
		}
	}
}
