// Stand-in for the electric energy recorder, a device that is not rebuilt here. It answers the
// library's frames on a serial port from a memory loaded from an R2X file: its clock, the 123
// configuration bytes, the 38 info bytes, the accumulator voltage and the records. It runs as a
// program (Recorder.exe PORT FILE.r2x) and as a class that a test starts and stops in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Rem.Stubs
{
	public class Recorder
	{
		byte[] info = new byte[38];
		byte[] configuration = new byte[123];
		List<byte[]> records = new List<byte[]>();
		TimeSpan clockOffset;
		double accumulatorVoltage = 12.5;
		SerialPort serialPort;
		Thread thread;
		volatile bool running;

		/// <summary>
		///		Loads the memory from an R2X image: info, configuration, records, then six BCD
		///		time bytes and the record count, low first. The clock runs on from that time.
		/// </summary>
		public Recorder(byte[] r2x)
		{
			Array.Copy(r2x, 0, info, 0, 38);
			Array.Copy(r2x, 38, configuration, 0, 123);
			int footer = r2x.Length - 9;
			int count = r2x[footer + 6] + (r2x[footer + 7] << 8) + (r2x[footer + 8] << 16);
			if (count > 0)
			{
				int length = (r2x.Length - 170) / count;
				for (int i = 0; i < count; i++)
				{
					byte[] record = new byte[length];
					Array.Copy(r2x, 161 + i * length, record, 0, length);
					records.Add(record);
				}
			}
			clockOffset = FromBcd(r2x, footer) - DateTime.Now;
		}

		/// <summary>
		///		The voltage that the accumulator check answers, in volts.
		/// </summary>
		public double AccumulatorVoltage { get { return accumulatorVoltage; } set { accumulatorVoltage = value; } }

		public DateTime Clock { get { return DateTime.Now + clockOffset; } }

		public int RecordCount { get { lock (records) return records.Count; } }

		public void Start(string portName)
		{
			serialPort = new SerialPort(portName, 38400);
			serialPort.ReadTimeout = 200;
			serialPort.Open();
			running = true;
			thread = new Thread(Serve);
			thread.Start();
		}

		public void Stop()
		{
			running = false;
			thread.Join();
			serialPort.Close();
		}

		void Serve()
		{
			while (running)
			{
				try
				{
					if (serialPort.ReadByte() != 27)
						continue;
					byte command = (byte)serialPort.ReadByte();
					int length = (serialPort.ReadByte() << 8) + serialPort.ReadByte();
					byte[] message = new byte[length];
					for (int i = 0; i < length; i++)
						message[i] = (byte)serialPort.ReadByte();
					serialPort.ReadByte();
					byte[] reply = Answer(command, message);
					if (reply != null)
						Write(reply, 0, reply.Length);
				}
				catch (TimeoutException) { }
			}
		}

		/// <summary>
		///		Writes a reply frame, or a part of it, to the port.
		/// </summary>
		protected virtual void Write(byte[] frame, int offset, int count)
		{
			serialPort.Write(frame, offset, count);
		}

		/// <summary>
		///		Gives the whole reply frame to a request, or null where the recorder stays silent.
		/// </summary>
		protected virtual byte[] Answer(byte command, byte[] message)
		{
			switch (command)
			{
				case 0:
					clockOffset = FromBcd(message, 0) - DateTime.Now;
					return Frame(command, new byte[0]);
				case 1:
					DateTime now = Clock;
					return Frame(command, new byte[] { ToBcd(now.Second), ToBcd(now.Minute), ToBcd(now.Hour), ToBcd(now.Day), ToBcd(now.Month), ToBcd(now.Year % 100) });
				case 9:
					configuration = message;
					return Frame(command, new byte[0]);
				case 10:
					return Frame(command, configuration);
				case 11:
					byte[] reply = (byte[])info.Clone();
					int count = RecordCount;
					reply[0] = (byte)count;
					reply[1] = (byte)(count >> 8);
					reply[2] = (byte)(count >> 16);
					return Frame(command, reply);
				case 13:
					int hundredths = (int)Math.Round(accumulatorVoltage * 100);
					return Frame(command, new byte[] { 0, 0, (byte)hundredths, (byte)(hundredths >> 8) });
				case 14:
					lock (records)
						records.Clear();
					return Frame(command, new byte[0]);
				case 16:
					int index = message[0] + (message[1] << 8) + (message[2] << 16);
					lock (records)
						return index >= 1 && index <= records.Count ? Frame(command, records[index - 1]) : null;
				default:
					return null;
			}
		}

		/// <summary>
		///		Start of header, command, message length high first, the message, then the XOR of
		///		every byte before it.
		/// </summary>
		static byte[] Frame(byte command, byte[] message)
		{
			byte[] frame = new byte[message.Length + 5];
			frame[0] = 27;
			frame[1] = command;
			frame[2] = (byte)(message.Length >> 8);
			frame[3] = (byte)message.Length;
			message.CopyTo(frame, 4);
			for (int i = 0; i < frame.Length - 1; i++)
				frame[frame.Length - 1] ^= frame[i];
			return frame;
		}

		static int FromBcd(byte value)
		{
			return (value >> 4) * 10 + (value & 0x0F);
		}

		/// <summary>
		///		Six BCD bytes: second, minute, hour, day, month, year from 2000.
		/// </summary>
		static DateTime FromBcd(byte[] bytes, int index)
		{
			return new DateTime(2000 + FromBcd(bytes[index + 5]), FromBcd(bytes[index + 4]), FromBcd(bytes[index + 3]),
				FromBcd(bytes[index + 2]), FromBcd(bytes[index + 1]), FromBcd(bytes[index]));
		}

		static byte ToBcd(int value)
		{
			return (byte)(((value / 10) << 4) | (value % 10));
		}

		public static void Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Recorder.exe PORT FILE.r2x");
				Environment.Exit(2);
			}
			Recorder recorder = new Recorder(File.ReadAllBytes(args[1]));
			recorder.Start(args[0]);
			Console.WriteLine("Recorder stand-in on " + args[0] + " with " + recorder.RecordCount + " records");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
