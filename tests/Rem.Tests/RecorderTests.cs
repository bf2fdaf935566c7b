/*
 * Integration tests that drive Rem2xx across a socat pseudo-terminal pair against a Recorder
 * loaded with three seconds-layout records. xUnit builds a fresh cable, recorder and Rem2xx for
 * each test and disposes them afterwards. Events are awaited through ManualResetEventSlim with a
 * 15-second limit. CorruptingRecorder lets a test damage reply checksums or split a reply, to
 * drive the library's error and reassembly paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The recorder tests time out on a busy machine, so no other test runs beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rem.Tests
{
	/// <summary>
	///		The test's own answers on the cable: the stand-in's replies, with a bad checksum on the
	///		next replies to one command, and the replies to another written in two pieces.
	/// </summary>
	class CorruptingRecorder : Rem.Stubs.Recorder
	{
		/// <summary>
		/// These two fields name the command whose next replies get a damaged checksum and how
		/// many. Answer reads them on the serving thread while CorruptNext writes them on the test
		/// thread, so both sides use lock(this).
		/// </summary>
		byte command;
		int count;
		/// <summary>
		/// -1 never equals a frame's command byte, so no reply is split until SplitReplies is
		/// called. The field is volatile because the serving thread reads it.
		/// </summary>
		volatile int splitCommand = -1;

		public CorruptingRecorder(byte[] r2x) : base(r2x) { }

		public void CorruptNext(byte command, int count)
		{
			lock (this) { this.command = command; this.count = count; }
		}

		protected override byte[] Answer(byte command, byte[] message)
		{
			byte[] reply = base.Answer(command, message);
			lock (this)
			{
				if (reply != null && command == this.command && count > 0)
				{
					count--;
					// XOR with 0xFF always changes the last byte, which is the checksum, so the
					// receiver sees a CRC error.
					reply[reply.Length - 1] ^= 0xFF;
				}
			}
			return reply;
		}

		public void SplitReplies(byte command)
		{
			splitCommand = command;
		}

		protected override void Write(byte[] frame, int offset, int count)
		{
			// frame[1] is the command byte.
			if (frame[1] != splitCommand)
			{
				base.Write(frame, offset, count);
				return;
			}
			// Two bytes, then a 50 ms pause, then the rest. The library must assemble the frame
			// across several reads.
			base.Write(frame, offset, 2);
			Thread.Sleep(50);
			base.Write(frame, offset + 2, count - 2);
		}
	}

	public class RecorderTests : IDisposable
	{
		const int Timeout = 15000;
		readonly Cable cable = new Cable();
		/// <summary>
		/// Three records whose time bytes are 0x30, 0x31 and 0x32, decoded as seconds 30, 31 and
		/// 32.
		/// </summary>
		readonly byte[] memory = Samples.R2x(Samples.Configuration(1, Samples.SecondsMeasure, MeasureType.None),
			Samples.SecondsRecord(0x30), Samples.SecondsRecord(0x31), Samples.SecondsRecord(0x32));
		readonly CorruptingRecorder recorder;
		readonly Rem2xx rem = new Rem2xx();

		public RecorderTests()
		{
			Samples.UseInvariantCulture();
			recorder = new CorruptingRecorder(memory);
			recorder.AccumulatorVoltage = 11.85;
			recorder.Start(cable.RecorderEnd);
			rem.SerialPortName = cable.LibraryEnd;
		}

		public void Dispose()
		{
			// The library closes its port first, then the recorder's thread is joined and its port
			// closed, and last socat is killed and the folder deleted.
			rem.Dispose();
			recorder.Stop();
			cable.Dispose();
		}

		static void Await(ManualResetEventSlim signal)
		{
			Assert.True(signal.Wait(Timeout), "the event did not come");
			// Reset lets the same signal be awaited again for the next event.
			signal.Reset();
		}

		void Connect()
		{
			ManualResetEventSlim connected = new ManualResetEventSlim();
			rem.Connected += (s, e) => connected.Set();
			rem.Connect();
			Await(connected);
		}

		[Fact]
		public void ConnectReadsConfigurationInfoClockAndAccumulator()
		{
			bool connecting = false, connected = false;
			double voltage = 0;
			ManualResetEventSlim tested = new ManualResetEventSlim();
			rem.Connecting += (s, e) => connecting = true;
			rem.Connected += (s, e) => connected = true;
			rem.AccumulatorTestCompleted += (s, e) => { voltage = e.Voltage; tested.Set(); };
			rem.Connect();
			Await(tested);
			Assert.True(connecting && connected && rem.IsConnected);
			Assert.Equal(11.85, voltage);
			Assert.Equal(Samples.SecondsMeasure, rem.Configuration.Measure);
			Assert.Equal(3, rem.Info.SavedRecords);
			// The library's clock must lie within 5 seconds before the recorder's clock.
			Assert.InRange(rem.DateTime, recorder.Clock.AddSeconds(-5), recorder.Clock);
		}

		[Fact]
		public void ConnectWithNoRecorderReportsNotConnectedAndRetries()
		{
			using (Cable empty = new Cable())
			{
				List<Rem2xx.TransmissionStatus> errors = new List<Rem2xx.TransmissionStatus>();
				ManualResetEventSlim failed = new ManualResetEventSlim();
				rem.SerialPortName = empty.LibraryEnd;
				rem.TransmissionError += (s, e) =>
				{
					errors.Add(e.TransmissionStatus);
					// Retry is set only for the first error, so the second NotConnected ends the
					// attempt and exactly two errors are reported.
					e.Retry = errors.Count == 1;
					if (errors.Count == 2)
						failed.Set();
				};
				rem.Connect();
				Await(failed);
				Assert.Equal("NotConnected,NotConnected", string.Join(",", errors));
				Assert.False(rem.IsConnected);
			}
		}

		[Fact]
		public void PollingReportsChangesUntilDisconnectedByUser()
		{
			Connect();
			ManualResetEventSlim dateTimeChanged = new ManualResetEventSlim(), infoChanged = new ManualResetEventSlim(), disconnected = new ManualResetEventSlim();
			bool cancel = true;
			Rem2xx.DisconnectReason reason = Rem2xx.DisconnectReason.DeviceRemoved;
			rem.DateTimeChanged += (s, e) => dateTimeChanged.Set();
			rem.InfoChanged += (s, e) => infoChanged.Set();
			// While cancel is true, Disconnect is vetoed: no Disconnected comes within 1.5 s, the
			// library stays connected, and it keeps polling the clock.
			rem.Disconnecting += (s, e) => e.Cancel = cancel;
			rem.Disconnected += (s, e) => { reason = e.DisconnectReason; disconnected.Set(); };
			Await(dateTimeChanged);
			Await(infoChanged);

			rem.Disconnect();
			Assert.False(disconnected.Wait(1500));
			Assert.True(rem.IsConnected);
			Await(dateTimeChanged);

			cancel = false;
			rem.Disconnect();
			Await(disconnected);
			Assert.Equal(Rem2xx.DisconnectReason.DisconnectedByUser, reason);
			Assert.False(rem.IsConnected);
		}

		[Fact]
		public void RequestsAreAnsweredWithoutWaitingOutThePollingPause()
		{
			Connect();
			ManualResetEventSlim tested = new ManualResetEventSlim();
			rem.AccumulatorTestCompleted += (s, e) => tested.Set();
			System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
			for (int i = 0; i < 10; i++)
			{
				rem.CheckAccumulatorCharge();
				Await(tested);
			}
			// Ten round trips in under 2 s show that each request is answered without waiting for
			// the pause between polls.
			Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
		}

		[Fact]
		public void RecorderGoneWhileConnectedDisconnectsAsDeviceRemoved()
		{
			Connect();
			ManualResetEventSlim disconnected = new ManualResetEventSlim();
			Rem2xx.DisconnectReason reason = Rem2xx.DisconnectReason.DisconnectedByUser;
			rem.Disconnected += (s, e) => { reason = e.DisconnectReason; disconnected.Set(); };
			// Stopping the recorder closes its port, and the library must report that as
			// DeviceRemoved.
			recorder.Stop();
			Await(disconnected);
			Assert.Equal(Rem2xx.DisconnectReason.DeviceRemoved, reason);
			Assert.False(rem.IsConnected);
		}

		[Fact]
		public void ClockIsSetReadAndSynchronized()
		{
			Connect();
			DateTime set = new DateTime(2030, 5, 6, 7, 8, 9);
			ManualResetEventSlim changed = new ManualResetEventSlim(), synchronized = new ManualResetEventSlim();
			// The condition ignores polling updates that still carry the old clock.
			rem.DateTimeChanged += (s, e) => { if (rem.DateTime >= set && rem.DateTime.Year == 2030) changed.Set(); };
			rem.Synchronized += (s, e) => synchronized.Set();

			rem.SetDateTime(set);
			Await(changed);
			Assert.InRange(recorder.Clock, set, set.AddSeconds(5));
			rem.GetDateTime();
			Await(changed);

			rem.Synchronize();
			Await(synchronized);
			// Synchronize must set the recorder's clock to the PC's current time.
			Assert.InRange(recorder.Clock, DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(1));
		}

		[Fact]
		public void EditedConfigurationIsWhatTheRecorderSendsBack()
		{
			Connect();
			Configuration edited = (Configuration)rem.Configuration.Clone();
			edited.Description = "Edited session";
			edited.Interval = Interval.Minutes;
			edited.Sampling = TimeSpan.FromMinutes(10);
			edited.Condition2 = new Condition(Condition.Trigger.Power, -20, 40);
			edited.VoltageResolution = new Resolution(false, 0);
			edited.MeasureType = MeasureType.MinimumMaximum;
			ManualResetEventSlim changed = new ManualResetEventSlim();
			rem.ConfigurationChanged += (s, e) => changed.Set();

			rem.SetConfiguration(edited);
			Await(changed);
			rem.GetConfiguration();
			Await(changed);
			Configuration read = rem.Configuration;
			// Configuration is a new object decoded from the recorder's reply, not the edited
			// instance.
			Assert.NotSame(edited, read);
			Assert.Equal("Edited session".PadRight(60), read.Description);
			Assert.Equal(Interval.Minutes, read.Interval);
			Assert.Equal(TimeSpan.FromMinutes(10), read.Sampling);
			Assert.Equal(-20, read.Condition2.ValueMinimum);
			Assert.False(read.VoltageResolution.Active);
			Assert.Equal(MeasureType.MinimumMaximum, read.MeasureType);
			Assert.Equal(Configuration.CalculateRecordLength(Interval.Minutes, Samples.SecondsMeasure, MeasureType.MinimumMaximum), read.RecordLength);
		}

		[Fact]
		public void ConfigurationIsSetWhenTheReplyArrivesInPieces()
		{
			Connect();
			List<Rem2xx.TransmissionStatus> errors = new List<Rem2xx.TransmissionStatus>();
			ManualResetEventSlim changed = new ManualResetEventSlim();
			rem.TransmissionError += (s, e) => errors.Add(e.TransmissionStatus);
			rem.ConfigurationChanged += (s, e) => changed.Set();
			// Command 9 is the one that sets the configuration, so its reply arrives in two
			// pieces.
			recorder.SplitReplies(9);
			rem.SetConfiguration((Configuration)rem.Configuration.Clone());
			Await(changed);
			Assert.Empty(errors);
		}

		[Fact]
		public void GetInfoReportsTheRecordersInfo()
		{
			Connect();
			ManualResetEventSlim changed = new ManualResetEventSlim();
			rem.InfoChanged += (s, e) => changed.Set();
			rem.GetInfo();
			Await(changed);
			Assert.Equal(3, rem.Info.SavedRecords);
			Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWXYZ0", rem.Info.SerialNumber);
			Assert.Equal(Device.REM221, rem.Info.Device);
		}

		[Fact]
		public void AccumulatorCheckReportsTheVoltage()
		{
			Connect();
			recorder.AccumulatorVoltage = 12.34;
			double voltage = 0;
			ManualResetEventSlim tested = new ManualResetEventSlim();
			rem.AccumulatorTestCompleted += (s, e) => { voltage = e.Voltage; tested.Set(); };
			rem.CheckAccumulatorCharge();
			Await(tested);
			Assert.Equal(12.34, voltage);
		}

		[Fact]
		public void ClearMemoryLeavesTheRecorderWithoutRecords()
		{
			Connect();
			ManualResetEventSlim cleared = new ManualResetEventSlim();
			rem.ClearMemoryCompleted += (s, e) => cleared.Set();
			rem.ClearMemory();
			Await(cleared);
			Assert.Equal(0, recorder.RecordCount);
		}

		[Fact]
		public void DownloadedRecordsAreDecodedAndSavedAsPrnAndR2x()
		{
			Connect();
			bool began = false;
			List<int> progress = new List<int>();
			ManualResetEventSlim ended = new ManualResetEventSlim();
			rem.TransmissionBegin += (s, e) => began = e.Direction == Direction.Read;
			rem.TransmissionProgressChanged += (s, e) => progress.Add(e.Progress);
			rem.TransmissionEnd += (s, e) => ended.Set();
			rem.GetRecords();
			Await(ended);
			Assert.True(began);
			// Progress is an integer percentage of three records: 1/3 gives 33, 2/3 gives 66 and
			// 3/3 gives 100.
			Assert.Equal(new[] { 33, 66, 100 }, progress);
			Assert.Equal(3, rem.Records.Count);
			Assert.Equal(new DateTime(2026, 12, 14, 8, 15, 32, 500), rem.Records[2].RecordDateTime);

			Samples.InTemporaryFolder(folder =>
			{
				rem.SavePrn(Path.Combine(folder, "records.prn"));
				string[] prn = File.ReadAllLines(Path.Combine(folder, "records.prn"));
				Assert.Equal(new[] { Samples.SecondsPrnHeader, "1;" + Samples.SecondsPrnLine(30), "2;" + Samples.SecondsPrnLine(31), "3;" + Samples.SecondsPrnLine(32) }, prn);

				rem.SaveR2X(Path.Combine(folder, "records.r2x"));
				byte[] r2x = File.ReadAllBytes(Path.Combine(folder, "records.r2x"));
				// The R2X image is 38 info bytes + 123 configuration bytes + 3 × 26 record bytes =
				// 239. Then come six BCD time bytes at 239–244 and a three-byte count, low byte
				// first, at 245. Only the time, which is the download time, differs from the
				// loaded image.
				Assert.Equal(memory.Length, r2x.Length);
				Assert.Equal(memory.Take(239), r2x.Take(239));
				Assert.Equal(new byte[] { 3, 0, 0 }, r2x.Skip(245));
				DateTime received = new DateTime(2000 + Bcd.ToDec(r2x[244]), Bcd.ToDec(r2x[243]), Bcd.ToDec(r2x[242]), Bcd.ToDec(r2x[241]), Bcd.ToDec(r2x[240]), Bcd.ToDec(r2x[239]));
				Assert.InRange(received, DateTime.Now.AddMinutes(-1), DateTime.Now);

				// Converting the saved file must give the same lines as SavePrn.
				Rem2xx.ConvertR2xToPrn(Path.Combine(folder, "records.r2x"), Path.Combine(folder, "converted.prn"));
				Assert.Equal(prn, File.ReadAllLines(Path.Combine(folder, "converted.prn")));
			});
		}

		[Fact]
		public void DownloadStopsWhenProgressIsCancelled()
		{
			Connect();
			ManualResetEventSlim ended = new ManualResetEventSlim();
			// Cancelling at the first progress event stops after one record.
			rem.TransmissionProgressChanged += (s, e) => e.Cancel = true;
			rem.TransmissionEnd += (s, e) => ended.Set();
			rem.GetRecords();
			Await(ended);
			Assert.Single(rem.Records);
		}

		[Fact]
		public void ChecksumErrorIsReportedAndRetried()
		{
			Connect();
			List<Rem2xx.TransmissionStatus> errors = new List<Rem2xx.TransmissionStatus>();
			ManualResetEventSlim tested = new ManualResetEventSlim();
			rem.TransmissionError += (s, e) => { errors.Add(e.TransmissionStatus); e.Retry = true; };
			rem.AccumulatorTestCompleted += (s, e) => tested.Set();
			// Only the next accumulator reply is damaged, so the retry gets a clean one.
			recorder.CorruptNext(13, 1);
			rem.CheckAccumulatorCharge();
			Await(tested);
			Assert.Equal("CrcError", string.Join(",", errors));
		}

		[Fact]
		public void DownloadSkipsRecordsWithChecksumErrorsWhenIgnored()
		{
			Connect();
			bool toAll = false;
			List<Rem2xx.TransmissionStatus> errors = new List<Rem2xx.TransmissionStatus>();
			ManualResetEventSlim ended = new ManualResetEventSlim();
			// On the first download only this error is ignored. On the second, IgnoreToAll
			// suppresses any later error events.
			rem.TransmissionError += (s, e) => { errors.Add(e.TransmissionStatus); e.Ignore = !toAll; e.IgnoreToAll = toAll; };
			rem.TransmissionEnd += (s, e) => ended.Set();

			// The first record reply is damaged and skipped, which leaves seconds 31 and 32.
			recorder.CorruptNext(16, 1);
			rem.GetRecords();
			Await(ended);
			Assert.Equal("CrcError", string.Join(",", errors));
			Assert.Equal(new[] { 31, 32 }, rem.Records.Cast<Record>().Select(r => r.RecordDateTime.Second));

			toAll = true;
			errors.Clear();
			// Two replies are damaged but only one error is reported, because of IgnoreToAll.
			// Records 30 and 31 are dropped.
			recorder.CorruptNext(16, 2);
			rem.GetRecords();
			Await(ended);
			Assert.Single(errors);
			Assert.Equal(new[] { 32 }, rem.Records.Cast<Record>().Select(r => r.RecordDateTime.Second));
		}
	}
}
