/*
 * Unit tests for the recorder's byte formats that need no serial port. They cover packed BCD,
 * communication frames with an XOR checksum, the 38 info bytes, the 123 configuration bytes and
 * their round trip, record decoding into PRN lines, derived phase values, text converters,
 * cloning, and R2X-to-PRN conversion into one or more files. Expected PRN text such as "50.00"
 * depends on the culture, so each test first calls Samples.UseInvariantCulture.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace Rem.Tests
{
	public class FormatTests
	{
		public FormatTests()
		{
			// xUnit builds a new instance for every test, so this runs before each one.
			Samples.UseInvariantCulture();
		}

		/// <summary>
		/// A Record decodes its bytes against its collection's configuration, which gives the
		/// layout and the measures. This builds an empty collection around sample configuration
		/// bytes.
		/// </summary>
		static RecordCollection Collection(byte sampling, Measure measure, MeasureType measureType)
		{
			return new RecordCollection(new Configuration(Samples.Configuration(sampling, measure, measureType)));
		}

		[Fact]
		public void BcdConvertsPackedDecimalBothWaysAndRejectsOutOfRange()
		{
			// In packed BCD each decimal digit takes one nibble, so 47 becomes 0x47. 100 and -1 do
			// not fit two digits, 0x3A and 0xA0 have a nibble above 9, and FromDecInt32 packs at
			// most eight digits, so nine-digit 100000000 is rejected.
			Assert.Equal(0x47, Bcd.FromDec(47));
			Assert.Equal(47, Bcd.ToDec(0x47));
			Assert.Equal(0x12345678, Bcd.FromDecInt32(12345678));
			Assert.Throws<ArgumentOutOfRangeException>(() => Bcd.FromDec(100));
			Assert.Throws<ArgumentOutOfRangeException>(() => Bcd.FromDec(-1));
			Assert.Throws<ArgumentOutOfRangeException>(() => Bcd.ToDec(0x3A));
			Assert.Throws<ArgumentOutOfRangeException>(() => Bcd.ToDec(0xA0));
			Assert.Throws<ArgumentOutOfRangeException>(() => Bcd.FromDecInt32(100000000));
		}

		[Fact]
		public void FrameCarriesLengthHighFirstAndXorOfEveryByteBefore()
		{
			// The checksum is the XOR of bytes 27, 16, 0, 4, 1, 0, 0, 1. 0x1B^0x10 is 0x0B, ^4
			// gives 0x0F, ^1 gives 0x0E, and ^1 gives 0x0F. The size is 4 header bytes + 4 message
			// bytes + 1 checksum byte = 9.
			CommunicationFrame frame = new CommunicationFrame(16, new byte[] { 1, 0, 0, 1 });
			Assert.Equal(new byte[] { 27, 16, 0, 4, 1, 0, 0, 1, 0x0F }, frame.Frame);
			Assert.Equal(9, frame.Size);

			CommunicationFrame received = new CommunicationFrame(new byte[] { 27, 16, 0, 4, 1, 0, 0, 1, 0x0F });
			Assert.True(received.IsCrcOk);
			Assert.Equal(new byte[] { 1, 0, 0, 1 }, received.Message);
			// Changing only the last byte to 0x0E is enough to fail the checksum.
			Assert.False(new CommunicationFrame(new byte[] { 27, 16, 0, 4, 1, 0, 0, 1, 0x0E }).IsCrcOk);
			// A zero-length message comes back as null, not as an empty array.
			Assert.Null(new CommunicationFrame(new byte[] { 27, 0, 0, 0, 27 }).Message);
		}

		[Fact]
		public void FrameOfWrongSizeIsRejectedExceptTheFiveByteEndOfPacket()
		{
			// The length field says 4, so nine bytes are needed and six are rejected. Four bytes
			// are shorter than the five-byte minimum.
			Assert.ThrowsAny<ArgumentException>(() => new CommunicationFrame(new byte[] { 27, 16, 0, 4, 1, 0 }));
			Assert.ThrowsAny<ArgumentException>(() => new CommunicationFrame(new byte[] { 27, 1, 0, 0 }));
			// The length field here says 3, yet five bytes with command 0x0E are accepted, and
			// Message stays null.
			CommunicationFrame endOfPacket = new CommunicationFrame(new byte[] { 27, 0x0E, 0, 3, 0x16 });
			Assert.Equal(0x0E, endOfPacket.Command);
			Assert.Null(endOfPacket.Message);
		}

		[Fact]
		public void InfoDecodesItsThirtyEightBytes()
		{
			// The record count given to the sample must come back as SavedRecords. RAM is the page
			// count times 512 KiB, so 12 pages give 6291456 bytes.
			Info info = new Info(Samples.Info(0x123456));
			Assert.Equal(0x123456, info.SavedRecords);
			Assert.True(info.IsRegistering);
			Assert.Equal(42, info.RamUsage);
			Assert.Equal(new DateTime(2024, 6, 15), info.LastCalibrationDate);
			Assert.Equal(12, info.RamPages);
			Assert.Equal(12 * 512 * 1024, info.Ram);
			Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWXYZ0", info.SerialNumber);
			Assert.Equal(Device.REM221, info.Device);

			byte[] bytes = Samples.Info(0);
			// A zero byte 3 clears IsRegistering. Device byte values 6 and 7 both decode as
			// REM211, while the sample's value decodes as REM221.
			bytes[3] = 0x00;
			bytes[8] = 6;
			Assert.False(new Info(bytes).IsRegistering);
			Assert.Equal(Device.REM211, new Info(bytes).Device);
			bytes[8] = 7;
			Assert.Equal(Device.REM211, new Info(bytes).Device);
		}

		[Fact]
		public void ConfigurationDecodesItsBytes()
		{
			// A sampling byte of 1 without the top bit selects the seconds interval with 1 s
			// sampling. SecondsMeasure with no MeasureType gives 26-byte records.
			Configuration c = new Configuration(Samples.Configuration(1, Samples.SecondsMeasure, MeasureType.None));
			Assert.Equal("Test session".PadRight(60), c.Description);
			Assert.Equal(Interval.Seconds, c.Interval);
			Assert.Equal(TimeSpan.FromSeconds(1), c.Sampling);
			Assert.Equal(Condition.Trigger.Voltage, c.Condition1.Type);
			Assert.Equal(10, c.Condition1.ValueMinimum);
			Assert.Equal(200, c.Condition1.ValueMaximum);
			Assert.Equal(Condition.Trigger.Current, c.Condition2.Type);
			Assert.Equal(-5, c.Condition2.ValueMinimum);
			Assert.Equal(300, c.Condition2.ValueMaximum);
			Assert.Equal(CurrentTransformerTransmission.CTT1000, c.CurrentTransformerTransmission);
			Assert.Equal(2.0, c.CurrentTransformerTransmissionValue);
			Assert.Equal(new DateTime(2026, 12, 14, 8, 15, 30), c.Start);
			Assert.Equal(Configuration.AutomaticMeasureOff, c.Stop);
			Assert.True(c.VoltageResolution.Active);
			Assert.Equal(2, c.VoltageResolution.Value);
			Assert.False(c.CurrentResolution.Active);
			Assert.Equal(Samples.SecondsMeasure, c.Measure);
			Assert.Equal(26, c.RecordLength);
			Assert.Equal(Samples.SecondsPrnHeader, c.ConvertToPrn());
		}

		[Fact]
		public void SamplingByteChoosesMinutesSecondsOrQuarterSecondAndRejectsDamage()
		{
			// The top bit 0x80 selects minutes and the rest is the count, so 0x85 is 5 minutes. 0
			// means 250 ms. 0x80 (zero minutes) and 121 are both rejected.
			Configuration minutes = new Configuration(Samples.Configuration(0x85, Measure.Voltage, MeasureType.None));
			Assert.Equal(Interval.Minutes, minutes.Interval);
			Assert.Equal(TimeSpan.FromMinutes(5), minutes.Sampling);
			Assert.Equal(TimeSpan.FromMilliseconds(250), new Configuration(Samples.Configuration(0, Measure.Voltage, MeasureType.None)).Sampling);
			Assert.Throws<ArgumentOutOfRangeException>(() => new Configuration(Samples.Configuration(0x80, Measure.Voltage, MeasureType.None)));
			Assert.Throws<ArgumentOutOfRangeException>(() => new Configuration(Samples.Configuration(121, Measure.Voltage, MeasureType.None)));
		}

		[Fact]
		public void RecordLengthCountsEachBlockOfTheLayout()
		{
			// These lengths are fixed values for each combination of interval, measures and
			// measure types, so any change to the length calculation must keep them.
			Measure all = Samples.SecondsMeasure | Measure.Energy;
			Assert.Equal(41, Configuration.CalculateRecordLength(Interval.Seconds, all, MeasureType.MinimumMaximum | MeasureType.Momentary));
			Assert.Equal(12, Configuration.CalculateRecordLength(Interval.Seconds, Measure.Power, MeasureType.None));
			Assert.Equal(98, Configuration.CalculateRecordLength(Interval.Minutes, all, MeasureType.MinimumMaximum | MeasureType.Momentary));
			Assert.Equal(22, Configuration.CalculateRecordLength(Interval.Minutes, Measure.ReactivePower, MeasureType.MinimumMaximum));
		}

		[Fact]
		public void ConvertToR2XGivesBackTheBytesAConfigurationWasMadeFrom()
		{
			byte[] seconds = Samples.Configuration(1, Samples.SecondsMeasure, MeasureType.None);
			// Setting byte 100 to 0x5A checks that a byte no property sets still comes back
			// unchanged.
			seconds[100] = 0x5A;
			Assert.Equal(seconds, new Configuration(seconds).ConvertToR2X());
			byte[] minutes = Samples.Configuration(0x8F, Measure.Energy, MeasureType.Momentary);
			// Get is expected to return the same bytes as ConvertToR2X.
			Assert.Equal(minutes, new Configuration(minutes).Get());
		}

		[Fact]
		public void ConvertToR2XWritesEditedValues()
		{
			Configuration c = new Configuration(Samples.Configuration(1, Samples.SecondsMeasure, MeasureType.None));
			c.Description = "Edited";
			c.Interval = Interval.Minutes;
			c.Sampling = TimeSpan.FromMinutes(15);
			c.Condition1 = new Condition(Condition.Trigger.Power, -300, 0);
			c.CurrentTransformerTransmission = CurrentTransformerTransmission.CTT100;
			c.Start = Configuration.AutomaticMeasureOff;
			c.Stop = new DateTime(2027, 1, 2, 3, 4, 5);
			c.CurrentResolution = new Resolution(3);
			c.Measure = Measure.Voltage | Measure.Frequency;
			c.MeasureType = MeasureType.MinimumMaximum;

			// Bytes 72 to 83 hold Start and then Stop. AutomaticMeasureOff is written as six 0xFF
			// bytes. Stop 2027-01-02 03:04:05 is written in BCD with the second first: 05 04 03 02
			// 01 27. The first byte after the 60-character description is 0x8F, the minutes bit
			// plus 15.
			byte[] bytes = c.ConvertToR2X();
			Assert.Equal(Samples.Text("Edited".PadRight(60)), bytes.Take(60).ToArray());
			Assert.Equal(new byte[] { 0x8F, 0x2C, 0x81, 5, 0x80, 0, 0, 0x2C, 0x01, 3, 2, 0 }, bytes.Skip(60).Take(12).ToArray());
			Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x05, 0x04, 0x03, 0x02, 0x01, 0x27 }, bytes.Skip(72).Take(12).ToArray());
			Assert.Equal(new byte[] { 0x02, 0x03, 0x01, 0x80, 0x89 }, bytes.Skip(84).Take(5).ToArray());
			Assert.Equal(bytes, c.Get());
			// A default configuration also produces the full 123 bytes.
			Assert.Equal(123, new Configuration().Get().Length);
		}

		[Fact]
		public void IntervalSetterRecomputesRecordLength()
		{
			// The seconds interval with Voltage and MinimumMaximum gives 11 bytes. Setting only
			// Interval to minutes must change the length to 19.
			Configuration c = new Configuration(Samples.Configuration(1, Measure.Voltage, MeasureType.MinimumMaximum));
			Assert.Equal(11, c.RecordLength);
			c.Interval = Interval.Minutes;
			Assert.Equal(19, c.RecordLength);
		}

		[Fact]
		public void RecordDecodesTheSecondsLayoutAndItsPrnLine()
		{
			// Byte 0x30 gives second 30 and 500 ms in the expected time, with no event flag.
			Record record = new Record(Samples.SecondsRecord(0x30), Collection(1, Samples.SecondsMeasure, MeasureType.None));
			Assert.Equal(new DateTime(2026, 12, 14, 8, 15, 30, 500), record.RecordDateTime);
			Assert.Equal(Record.Event.NoEvent, record.RecordEvent);
			Assert.Equal(256, record.Phase3.MomentaryVoltage);
			Assert.Equal(20, record.Phase2.MomentaryCurrent);
			Assert.Equal(-4.0, record.Phase2.MomentaryActivePower);
			Assert.Equal(-128.0, record.Phase3.MomentaryReactivePower);
			Assert.Equal(50.0, record.MomentaryFrequency);
			Assert.Equal(Samples.SecondsPrnLine(30), record.ConvertToPrn());
		}

		[Fact]
		public void RecordDecodesTheMinutesLayoutWithEnergyAndOnePowerKind()
		{
			// The 55 bytes must equal RecordLength for this configuration, as asserted below. The
			// third byte, 0x88, reads as hour 08 in the expected line while the event is Start, so
			// its top bit is not part of the time. Frequency is little-endian hundredths: 0x1388 =
			// 5000 gives 50.00, 0x137C gives 49.88 and 0x1394 gives 50.12.
			byte[] bytes = { 0x00, 0x20, 0x88, 0x14, 0x12, 0x26,
				0x00, 0x75, 0x00, 0x00, 0xFF, 0x00, 0x00, 0x00, 0x81, 0x00, 0x25, 0x00, 0x00, 0x00, 0x02,
				0xE6, 0xE7, 0xE8, 0x00, 0xC8, 0xC8, 0xC8, 0x00, 0x04, 0x05, 0x06, 0x07,
				0x00, 0x04, 0x06, 0x08, 0x00,
				0x01, 0x02, 0x02, 0x02, 0x00,
				0x00, 0x00, 0x00, 0x00, 0x15,
				0x88, 0x13, 0x7C, 0x13, 0x94, 0x13, 0x00 };
			Measure measure = Measure.Voltage | Measure.Power | Measure.Frequency | Measure.Energy;
			RecordCollection records = Collection(0x85, measure, MeasureType.MinimumMaximum);
			Assert.Equal(bytes.Length, records.Configuration.RecordLength);

			Record record = new Record(bytes, records);
			Assert.Equal(Record.Event.Start, record.RecordEvent);
			Assert.Equal(-2000.0, record.Phase2.Energy);
			Assert.Equal(1.5, record.Phase1.Energy);
			Assert.Equal(-1.0, record.Phase1.MinimumActivePower);
			Assert.Equal(49.88, record.MinimumFrequency);
			Assert.Equal("26-12-14 08:20:00.000;S   ;230;200;260;231;200;261;232;200;262;2.0;-1.0;128.0;3.0;1.0;128.0;4.0;1.0;128.0;50.00;49.88;50.12;1.500000E+000;-2.000000E+003;5.000000E+000;0.0;-1.993500000000000E+003", record.ConvertToPrn());
			Assert.Equal("\"Nr\";\"Data i czas\";\"Flagi\";\"UL1sr\";\"UL1min\";\"UL1max\";\"UL2sr\";\"UL2min\";\"UL2max\";\"UL3sr\";\"UL3min\";\"UL3max\";\"PL1sr\";\"PL1min\";\"PL1max\";\"PL2sr\";\"PL2min\";\"PL2max\";\"PL3sr\";\"PL3min\";\"PL3max\";\"fsr\";\"fmin\";\"fmax\";\"EL1ch\";\"EL2ch\";\"EL3ch\";\"P3F\";\"E3F\"", records.Configuration.ConvertToPrn());
		}

		[Fact]
		public void RecordDecodesThePowerBlockWhenOnlyActivePowerIsMeasured()
		{
			// With CTT500 each 0x64 power byte decodes as 25.0. The three-phase total 75.0 is
			// their sum. 0x1388 again gives 50.00.
			byte[] bytes = { 0x05, 0x04, 0x03, 0x02, 0x01, 0x24, 0x00, 0x64, 0x64, 0x64, 0x00, 0x88, 0x13, 0x00 };
			byte[] configuration = Samples.Configuration(1, Measure.Power | Measure.Frequency, MeasureType.None);
			configuration[71] = (byte)CurrentTransformerTransmission.CTT500;
			Record record = new Record(bytes, new RecordCollection(new Configuration(configuration)));
			Assert.Equal("24-01-02 03:04:05.000;    ;25.0;25.0;25.0;50.00;75.0;", record.ConvertToPrn());
		}

		[Fact]
		public void SuspendedRecordExportsOnlyDateAndEvent()
		{
			// Setting the top bit 0x80 on the sample byte turns the record into Suspend, and its
			// PRN line then holds only the date and the event column.
			byte[] bytes = Samples.SecondsRecord(0x30 | 0x80);
			Record record = new Record(bytes, Collection(1, Samples.SecondsMeasure, MeasureType.None));
			Assert.Equal(Record.Event.Suspend, record.RecordEvent);
			Assert.Equal("26-12-14 08:15:30.500;  Z ;", record.ConvertToPrn());
		}

		[Fact]
		public void PhaseDerivesPowerFactorTangentAndApparentPower()
		{
			// The apparent power is sqrt(1.6² + 1.2²) = 2.0. The tangent is -1.2 / 1.6 = -0.75.
			// The power factor 0.8 is expected with the sign of the reactive power.
			Phase phase = new Phase { MomentaryVoltage = 200, MomentaryCurrent = 10, MomentaryActivePower = 1.6, MomentaryReactivePower = -1.2 };
			Assert.Equal(2.0, phase.ApparentPower);
			Assert.Equal(-0.8, phase.PowerFactor, 10);
			Assert.Equal(-0.75, phase.Tangent, 10);

			phase.MomentaryActivePower = 3.0;
			phase.MomentaryReactivePower = 0;
			Assert.Equal(1.0, phase.PowerFactor);
			// With voltage and current left at zero, the power factor is expected to be 0 even
			// with active power. With zero active power the tangent is 0, or ±99.9 when reactive
			// power is present.
			Assert.Equal(0.0, new Phase { MomentaryActivePower = 1 }.PowerFactor);
			Assert.Equal(0.0, new Phase().Tangent);
			Assert.Equal(99.9, new Phase { MomentaryReactivePower = 1 }.Tangent, 5);
			Assert.Equal(-99.9, new Phase { MomentaryReactivePower = -1 }.Tangent);
		}

		[Fact]
		public void ConditionAndResolutionConvertToTextAndBack()
		{
			// Both converters read and write comma-separated text. Too few parts throw
			// NotSupportedException.
			TypeConverter conditions = TypeDescriptor.GetConverter(typeof(Condition));
			Condition condition = (Condition)conditions.ConvertFromInvariantString("Voltage, 10, 200");
			Assert.Equal(Condition.Trigger.Voltage, condition.Type);
			Assert.Equal(10, condition.ValueMinimum);
			Assert.Equal(200, condition.ValueMaximum);
			Assert.Equal("Current, -5, 300", conditions.ConvertToInvariantString(new Condition(Condition.Trigger.Current, -5, 300)));
			Assert.Throws<NotSupportedException>(() => conditions.ConvertFromInvariantString("Voltage, 10"));

			TypeConverter resolutions = TypeDescriptor.GetConverter(typeof(Resolution));
			Resolution resolution = (Resolution)resolutions.ConvertFromInvariantString("True, 2");
			Assert.True(resolution.Active);
			Assert.Equal(2, resolution.Value);
			Assert.Equal("False, 3", resolutions.ConvertToInvariantString(new Resolution(false, 3)));
			Assert.Throws<NotSupportedException>(() => resolutions.ConvertFromInvariantString("True"));
		}

		[Fact]
		public void CloneEditsApartFromItsOriginal()
		{
			// Clone must copy Condition1 and VoltageResolution as separate objects, because edits
			// to them on the clone must not reach the original. A changed Measure recomputes only
			// the clone's record length.
			Configuration original = new Configuration(Samples.Configuration(1, Samples.SecondsMeasure, MeasureType.None));
			Configuration clone = (Configuration)original.Clone();
			clone.Condition1.ValueMinimum = 99;
			clone.VoltageResolution.Value = 3;
			clone.Measure = Measure.Voltage;
			Assert.Equal(10, original.Condition1.ValueMinimum);
			Assert.Equal(2, original.VoltageResolution.Value);
			Assert.Equal(26, original.RecordLength);
			Assert.Equal(11, clone.RecordLength);
			// The original's bytes must still equal those of a freshly built configuration.
			Assert.Equal(original.Get(), new Configuration(Samples.Configuration(1, Samples.SecondsMeasure, MeasureType.None)).Get());
		}

		[Fact]
		public void SerialPortIsCom1ByDefault()
		{
			Assert.Equal("COM1", new Rem2xx().SerialPortName);
		}

		[Fact]
		public void ConvertR2xToPrnWritesHeaderAndNumberedRecords()
		{
			Samples.InTemporaryFolder(folder =>
			{
				// The output starts with the configuration header, and each record line is
				// prefixed with its 1-based number and ";".
				string r2x = Path.Combine(folder, "in.r2x");
				File.WriteAllBytes(r2x, Samples.R2x(Samples.Configuration(1, Samples.SecondsMeasure, MeasureType.None), Samples.SecondsRecord(0x30), Samples.SecondsRecord(0x31)));
				Rem2xx.ConvertR2xToPrn(r2x, Path.Combine(folder, "out.prn"));
				Assert.Equal(new[] { Samples.SecondsPrnHeader, "1;" + Samples.SecondsPrnLine(30), "2;" + Samples.SecondsPrnLine(31) }, File.ReadAllLines(Path.Combine(folder, "out.prn")));
			});
		}

		[Fact]
		public void PrnStartsANewFileEverySixtyThousandRecords()
		{
			Samples.InTemporaryFolder(folder =>
			{
				string r2x = Path.Combine(folder, "in.r2x");
				// With 60001 records, out.prn holds the header plus 60000 lines, and its last line
				// starts "60000;". Record 60001 goes to out1.prn under a new header and keeps its
				// running number.
				byte[][] records = Enumerable.Range(0, 60001).Select(i => Samples.SecondsRecord(0x30)).ToArray();
				File.WriteAllBytes(r2x, Samples.R2x(Samples.Configuration(1, Samples.SecondsMeasure, MeasureType.None), records));
				Rem2xx.ConvertR2xToPrn(r2x, Path.Combine(folder, "out.prn"));
				string[] first = File.ReadAllLines(Path.Combine(folder, "out.prn"));
				Assert.Equal(60001, first.Length);
				Assert.StartsWith("60000;", first[60000]);
				Assert.Equal(new[] { Samples.SecondsPrnHeader, "60001;" + Samples.SecondsPrnLine(30) }, File.ReadAllLines(Path.Combine(folder, "out1.prn")));
			});
		}
	}
}
