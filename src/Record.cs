/*
 * Turns one fixed binary meter record into typed readings, then formats them as one
 * semicolon-separated text row. The constructor decodes a timestamp and event flags from the first
 * six bytes. It then walks the measurement bytes with a moving offset whose path depends on the
 * owning collection's Configuration (Interval, Measure and MeasureType), and stores the results in
 * three Phase objects and four frequency fields. ConvertToPrn reads that same Configuration again
 * to decide which columns to write and in what order. Both steps must see the same Configuration,
 * or the columns will not match the decoded values.
 */
using System;
using System.Collections.Generic;

namespace Rem
{
    /// <summary>
    /// The struct has no parameterless initialisation of its own, so default(Record) has a null
    /// records field, and ConvertToPrn or Records.Configuration access on it throws
    /// NullReferenceException; build instances only through the constructor.
    /// </summary>
    public struct Record
    {
        private DateTime recordDateTime;
        private Event recordEvent;
        private Phase phase1;
        private Phase phase2;
        private Phase phase3;
        private double momentaryFrequency;
        private double minimumFrequency;
        private double maximumFrequency;
        private double averageFrequency;
        /// <summary>
        /// Holds the exact array passed to the constructor; it is not copied, so Get hands back
        /// that same array object.
        /// </summary>
        private byte[] binaryRepresentation;
        /// <summary>
        /// The owning collection, whose Configuration decides both how the bytes are parsed and
        /// which columns ConvertToPrn writes.
        /// </summary>
        private RecordCollection records;

        /// <summary>
        /// The values are bit flags, so the constructor can OR several together, for example Start
        /// | Stop when both bits 0x80 and 0x40 of byte 2 are set.
        /// </summary>
        [Flags]
        public enum Event : byte { NoEvent = 0, Start = 1, Stop = 2, Suspend = 4, Resume = 8 }

        public DateTime RecordDateTime { get { return recordDateTime; } }
        public Event RecordEvent { get { return recordEvent; } }
        public Phase Phase1 { get { return phase1; } }
        public Phase Phase2 { get { return phase2; } }
        public Phase Phase3 { get { return phase3; } }
        public double MomentaryFrequency { get { return momentaryFrequency; } }
        public double MinimumFrequency { get { return minimumFrequency; } }
        public double MaximumFrequency { get { return maximumFrequency; } }
        public double AverageFrequency { get { return averageFrequency; } }
        public double MomentaryActivePowerFor3Phase
        {
            get
            {
                // Sorts the three phase values ascending and adds them smallest first; the result
                // equals the plain sum except for floating-point rounding, which the order can
                // change slightly. Example: 5.0, -2.0, 1.5 sort to -2.0, 1.5, 5.0 and sum to 4.5.
                List<double> a = new List<double>();
                a.Add(phase1.MomentaryActivePower);
                a.Add(phase2.MomentaryActivePower);
                a.Add(phase3.MomentaryActivePower);
                a.Sort();
                return a[0] + a[1] + a[2];
            }
        }

        /// <summary>
        /// Same ascending-order summation as the active-power total, applied to the momentary
        /// reactive power of the three phases.
        /// </summary>
        public double MomentaryReactivePowerFor3Phase
        {
            get
            {
                List<double> a = new List<double>();
                a.Add(phase1.MomentaryReactivePower);
                a.Add(phase2.MomentaryReactivePower);
                a.Add(phase3.MomentaryReactivePower);
                a.Sort();
                return a[0] + a[1] + a[2];
            }
        }

        /// <summary>
        /// Same ascending-order summation, applied to the decoded per-phase energy; ConvertToPrn
        /// prints it with the "E15" format.
        /// </summary>
        public double EnergyFor3Phase
        {
            get
            {
                List<double> a = new List<double>();
                a.Add(phase1.Energy);
                a.Add(phase2.Energy);
                a.Add(phase3.Energy);
                a.Sort();
                return a[0] + a[1] + a[2];
            }
        }

        public RecordCollection Records
        {
            get { return records; }
            // Only code in this assembly can re-point a record to another collection; doing so
            // changes the columns ConvertToPrn emits but does not re-parse the bytes.
            internal set { records = value; }
        }

        /// <summary>
        /// Preconditions: collection must be non-null because its Configuration is read during
        /// parsing, and record must be long enough for the chosen layout, or indexing throws
        /// IndexOutOfRangeException. The fields are assigned first because a struct constructor
        /// must assign every field before it returns.
        /// </summary>
        public Record(byte[] record, RecordCollection collection)
        {
            binaryRepresentation = record;
            records = collection;
            phase1 = new Phase();
            phase2 = new Phase();
            phase3 = new Phase();
            momentaryFrequency = 0;
            minimumFrequency = 0;
            maximumFrequency = 0;
            averageFrequency = 0;

            // Timestamp bytes run from second (byte 0) up to year (byte 5), each passed through
            // Bcd.ToDec. High bits are masked off first because they carry event flags and the
            // millisecond quarter.
            int year = Bcd.ToDec(record[5]);
            int month = Bcd.ToDec(record[4]);
            int day = Bcd.ToDec((byte)(record[3] & 0x3F));
            int hour = Bcd.ToDec((byte)(record[2] & 0x3F));
            int min = Bcd.ToDec((byte)(record[1] & 0x7F));
            int sec = Bcd.ToDec((byte)(record[0] & 0x7F));
            // The top two bits of byte 3 select a quarter second: 0xC0 gives 3 * 250 = 750 ms,
            // 0x40 gives 250 ms, and no bits give 0 ms.
            int msec = ((record[3] & 0xC0) >> 6) * 250;

            // The year is offset from 2000, so a decoded 23 becomes 2023. An impossible date, such
            // as month 0 or day 31 in a 30-day month, makes the DateTime constructor throw
            // ArgumentOutOfRangeException, and the record is not created.
            recordDateTime = new DateTime(2000 + year, month, day, hour, min, sec, msec);
            recordEvent = Event.NoEvent;
            // The event flags live in the high bits masked out above: byte 0 bit 7 is Suspend,
            // byte 1 bit 7 is Resume, byte 2 bit 7 is Start and byte 2 bit 6 is Stop. They are
            // ORed, so several may be set at once.
            if ((record[0] & 0x80) != 0) recordEvent = recordEvent | Event.Suspend;
            if ((record[1] & 0x80) != 0) recordEvent = recordEvent | Event.Resume;
            if ((record[2] & 0x80) != 0) recordEvent = recordEvent | Event.Start;
            if ((record[2] & 0x40) != 0) recordEvent = recordEvent | Event.Stop;

            // Seconds records use a short layout that holds only momentary values; every other
            // Interval value falls through to the longer layout with average, optional min/max and
            // optional momentary groups.
            switch (records.Configuration.Interval)
            {
                case Interval.Seconds:
                    {
                        // i is the read offset just past the six timestamp bytes. Each optional
                        // group below advances it by exactly its own size, so a group that is
                        // switched off takes no bytes and the next group shifts forward.
                        int i = 6;
                        if ((records.Configuration.Measure & Measure.Energy) == Measure.Energy)
                        {
                            // Each energy value is five bytes: four digit bytes, least significant
                            // first, then a signed exponent byte. In byte i+3, bit 7 is the sign
                            // and only the low nibble is a digit. Example: Bcd.ToDec results 34,
                            // 12, 0, 0 give 12*100 + 34 = 1234; exponent byte 0xFE casts to -2, so
                            // the value is 12.34 before scaling.
                            int exponent = ((sbyte)record[i + 4]);
                            double energy = ((record[i + 3] & 0x80) != 0 ? -1 : 1) *
                            (Bcd.ToDec((byte)(record[i + 3] & 0x0F)) * 1000000 + Bcd.ToDec(record[i + 2]) *
                            10000 + Bcd.ToDec(record[i + 1]) * 100 + Bcd.ToDec(record[i]));
                            // The value is scaled by the current-transformer value and divided by
                            // 1000. Continuing the example with a transformer value of 1 gives
                            // 12.34 * 1 / 1000 = 0.01234.
                            phase1.Energy = energy * Math.Pow(10, exponent) * records.Configuration.CurrentTransformerTransmissionValue / 1000;
                            // Each phase takes five bytes, so the three energies occupy 15 bytes
                            // and the next group starts at offset 21.
                            i += 0x05;
                            exponent = ((sbyte)record[i + 4]);
                            energy = ((record[i + 3] & 0x80) != 0 ? -1 : 1) *
                            (Bcd.ToDec((byte)(record[i + 3] & 0x0F)) * 1000000 + Bcd.ToDec(record[i + 2]) *
                            10000 + Bcd.ToDec(record[i + 1]) * 100 + Bcd.ToDec(record[i]));
                            phase2.Energy = energy * Math.Pow(10, exponent) * records.Configuration.CurrentTransformerTransmissionValue / 1000;
                            i += 0x05;
                            exponent = ((sbyte)record[i + 4]);
                            energy = ((record[i + 3] & 0x80) != 0 ? -1 : 1) *
                            (Bcd.ToDec((byte)(record[i + 3] & 0x0F)) * 1000000 + Bcd.ToDec(record[i + 2]) *
                            10000 + Bcd.ToDec(record[i + 1]) * 100 + Bcd.ToDec(record[i]));
                            phase3.Energy = energy * Math.Pow(10, exponent) * records.Configuration.CurrentTransformerTransmissionValue / 1000;
                            i += 0x05;
                        }
                        //момент напряжения
                        if ((records.Configuration.Measure & Measure.Voltage) == Measure.Voltage)
                        {
                            // Voltages are 9-bit values. Bytes i..i+2 hold the low eight bits of
                            // phases 1 to 3, and bits 0, 1 and 2 of byte i+3 each become the 0x100
                            // bit of one phase. Example: byte i = 44 with bit 0 of byte i+3 set
                            // gives 256 + 44 = 300. The range is 0 to 511.
                            phase1.MomentaryVoltage = (((record[i + 3] & 0x01) << 8) + record[i]);
                            phase2.MomentaryVoltage = (((record[i + 3] & 0x02) << 7) + record[i + 1]);
                            phase3.MomentaryVoltage = (((record[i + 3] & 0x04) << 6) + record[i + 2]);
                            i += 0x04;
                        }
                        //момент тока
                        if ((records.Configuration.Measure & Measure.Current) == Measure.Current)
                        {
                            // Current uses the same 9-bit, four-byte packing as voltage,
                            // multiplied by the current-transformer value; a raw 300 with a
                            // transformer value of 20 becomes 6000.
                            phase1.MomentaryCurrent = (((record[i + 3] & 0x01) << 8) + record[i]) * records.Configuration.CurrentTransformerTransmissionValue;
                            phase2.MomentaryCurrent = (((record[i + 3] & 0x02) << 7) + record[i + 1]) * records.Configuration.CurrentTransformerTransmissionValue;
                            phase3.MomentaryCurrent = (((record[i + 3] & 0x04) << 6) + record[i + 2]) * records.Configuration.CurrentTransformerTransmissionValue;
                            i += 0x04;
                        }
                        //момент мощности и реактивной мощности
                        if ((records.Configuration.Measure & (Measure.Power | Measure.ReactivePower)) != 0)
                        {
                            // One sign byte comes before the power values and serves both active
                            // and reactive power. It is read only when at least one of the two is
                            // configured, so that byte is absent when neither is.
                            byte powerSigns = record[i];
                            i++;
                            if ((records.Configuration.Measure & Measure.Power) == Measure.Power)
                            {
                                // Powers are 10-bit magnitudes. The two high bits of each phase
                                // come from byte i+3: bits 0-1 for phase 1, bits 2-3 for phase 2
                                // and bits 4-5 for phase 3, and each shift moves them to bits 8-9.
                                // Example: byte i = 200 with bits 0-1 equal to 01 gives 456; 456 *
                                // 250 * 1 / 1000 = 114, negated when bit 0x01 of the sign byte is
                                // set.
                                phase1.MomentaryActivePower = ((powerSigns & 0x01) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                phase2.MomentaryActivePower = ((powerSigns & 0x02) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                phase3.MomentaryActivePower = ((powerSigns & 0x04) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                i += 0x04;
                            }
                            if ((records.Configuration.Measure & Measure.ReactivePower) == Measure.ReactivePower)
                            {
                                // Reactive power uses the same packing but takes sign bits 0x08,
                                // 0x10 and 0x20. When active power is also configured, it starts
                                // four bytes later, after the active group.
                                phase1.MomentaryReactivePower = ((powerSigns & 0x08) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                phase2.MomentaryReactivePower = ((powerSigns & 0x10) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                phase3.MomentaryReactivePower = ((powerSigns & 0x20) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                i += 0x04;
                            }
                        }
                        //момент частоты
                        if ((records.Configuration.Measure & Measure.Frequency) == Measure.Frequency)
                        {
                            // Frequency is a little-endian 16-bit count of hundredths. Example:
                            // bytes 0x88, 0x13 give 0x1388 = 5000, stored as 50.00.
                            momentaryFrequency = ((record[i + 1] << 8) + record[i]) / 100d;
                            i += 0x02;
                        }
                    }
                    break;
                // With every group configured, the Seconds branch reads 40 bytes in all: 6 + 15 +
                // 4 + 4 + 1 + 4 + 4 + 2. This longer layout reads up to 97 bytes: 6 + 15 + 16 + 16
                // + 9 + 18 + 9 + 8.
                default:
                    {
                        // The offset starts again after the timestamp; the energy group has the
                        // same five-bytes-per-phase encoding as in the Seconds layout.
                        int i = 6;
                        if ((records.Configuration.Measure & Measure.Energy) == Measure.Energy)
                        {
                            // фаза 1
                            int exponent = ((sbyte)record[i + 4]);
                            double energy = ((record[i + 3] & 0x80) != 0 ? -1 : 1) *
                            (Bcd.ToDec((byte)(record[i + 3] & 0x0F)) * 1000000 + Bcd.ToDec(record[i + 2]) *
                            10000 + Bcd.ToDec(record[i + 1]) * 100 + Bcd.ToDec(record[i]));
                            phase1.Energy = energy * Math.Pow(10, exponent) * records.Configuration.CurrentTransformerTransmissionValue / 1000;
                            i += 0x05;
                            // фаза 2
                            exponent = ((sbyte)record[i + 4]);
                            energy = ((record[i + 3] & 0x80) != 0 ? -1 : 1) *
                            (Bcd.ToDec((byte)(record[i + 3] & 0x0F)) * 1000000 + Bcd.ToDec(record[i + 2]) *
                            10000 + Bcd.ToDec(record[i + 1]) * 100 + Bcd.ToDec(record[i]));
                            phase2.Energy = energy * Math.Pow(10, exponent) * records.Configuration.CurrentTransformerTransmissionValue / 1000;
                            i += 0x05;
                            // фаза 3
                            exponent = ((sbyte)record[i + 4]);
                            energy = ((record[i + 3] & 0x80) != 0 ? -1 : 1) *
                            (Bcd.ToDec((byte)(record[i + 3] & 0x0F)) * 1000000 + Bcd.ToDec(record[i + 2]) *
                            10000 + Bcd.ToDec(record[i + 1]) * 100 + Bcd.ToDec(record[i]));
                            phase3.Energy = energy * Math.Pow(10, exponent) * records.Configuration.CurrentTransformerTransmissionValue / 1000;
                            i += 0x05;
                        }
                        //среднее напряжение
                        if ((records.Configuration.Measure & Measure.Voltage) == Measure.Voltage)
                        {
                            //среднее напряжение
                            phase1.AverageVoltage = (((record[i + 3] & 0x01) << 8) + record[i]);
                            phase2.AverageVoltage = (((record[i + 3] & 0x02) << 7) + record[i + 1]);
                            phase3.AverageVoltage = (((record[i + 3] & 0x04) << 6) + record[i + 2]);
                            // The average voltage group is always present when Voltage is
                            // configured. The min, max and momentary groups that follow are each
                            // present only when their MeasureType flag is set, and they always
                            // appear in that order: average, minimum, maximum, momentary.
                            i += 0x04;
                            //минимальное и максимальное напряжение
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //минимальное напряжение
                                phase1.MinimumVoltage = (((record[i + 3] & 0x01) << 8) + record[i]);
                                phase2.MinimumVoltage = (((record[i + 3] & 0x02) << 7) + record[i + 1]);
                                phase3.MinimumVoltage = (((record[i + 3] & 0x04) << 6) + record[i + 2]);
                                // The minimum group is followed at once by the maximum group with
                                // the same 9-bit packing; they are read together, so a record with
                                // MinimumMaximum set carries both.
                                i += 0x04;
                                //максимальное напряжение
                                phase1.MaximumVoltage = (((record[i + 3] & 0x01) << 8) + record[i]);
                                phase2.MaximumVoltage = (((record[i + 3] & 0x02) << 7) + record[i + 1]);
                                phase3.MaximumVoltage = (((record[i + 3] & 0x04) << 6) + record[i + 2]);
                                i += 0x04;
                            }
                            //момент напряжения
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                // The momentary group comes after min/max, so its offset moves by
                                // eight bytes depending on whether MinimumMaximum is set.
                                phase1.MomentaryVoltage = (((record[i + 3] & 0x01) << 8) + record[i]);
                                phase2.MomentaryVoltage = (((record[i + 3] & 0x02) << 7) + record[i + 1]);
                                phase3.MomentaryVoltage = (((record[i + 3] & 0x04) << 6) + record[i + 2]);
                                i += 0x04;
                            }
                        }
                        //средний ток
                        if ((records.Configuration.Measure & Measure.Current) == Measure.Current)
                        {
                            // The current groups repeat the voltage ordering (average, optional
                            // min and max, optional momentary), and each value is multiplied by
                            // the current-transformer value.
                            phase1.AverageCurrent = (((record[i + 3] & 0x01) << 8) + record[i]) * records.Configuration.CurrentTransformerTransmissionValue;
                            phase2.AverageCurrent = (((record[i + 3] & 0x02) << 7) + record[i + 1]) * records.Configuration.CurrentTransformerTransmissionValue;
                            phase3.AverageCurrent = (((record[i + 3] & 0x04) << 6) + record[i + 2]) * records.Configuration.CurrentTransformerTransmissionValue;
                            i += 0x04;
                            // Minimum and maximum currents are two consecutive four-byte groups,
                            // both scaled like the average.
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //минимальный и максимальный ток
                                phase1.MinimumCurrent = (((record[i + 3] & 0x01) << 8) + record[i]) * records.Configuration.CurrentTransformerTransmissionValue;
                                phase2.MinimumCurrent = (((record[i + 3] & 0x02) << 7) + record[i + 1]) * records.Configuration.CurrentTransformerTransmissionValue;
                                phase3.MinimumCurrent = (((record[i + 3] & 0x04) << 6) + record[i + 2]) * records.Configuration.CurrentTransformerTransmissionValue;
                                i += 0x04;
                                phase1.MaximumCurrent = (((record[i + 3] & 0x01) << 8) + record[i]) * records.Configuration.CurrentTransformerTransmissionValue;
                                phase2.MaximumCurrent = (((record[i + 3] & 0x02) << 7) + record[i + 1]) * records.Configuration.CurrentTransformerTransmissionValue;
                                phase3.MaximumCurrent = (((record[i + 3] & 0x04) << 6) + record[i + 2]) * records.Configuration.CurrentTransformerTransmissionValue;
                                i += 0x04;
                            }
                            // Momentary currents come last among the current groups, so their
                            // offset depends on whether min/max were present.
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                phase1.MomentaryCurrent = (((record[i + 3] & 0x01) << 8) + record[i]) * records.Configuration.CurrentTransformerTransmissionValue;
                                phase2.MomentaryCurrent = (((record[i + 3] & 0x02) << 7) + record[i + 1]) * records.Configuration.CurrentTransformerTransmissionValue;
                                phase3.MomentaryCurrent = (((record[i + 3] & 0x04) << 6) + record[i + 2]) * records.Configuration.CurrentTransformerTransmissionValue;
                                i += 0x04;
                            }
                        }
                        //мощность и реактивная мощность
                        if ((records.Configuration.Measure & (Measure.Power | Measure.ReactivePower)) != 0)
                        {
                            // The average power block starts with its own sign byte. The min, max
                            // and momentary blocks below each read a fresh sign byte, so every
                            // power block costs one byte plus four for each of active and
                            // reactive.
                            byte powerSigns = record[i];
                            i++;
                            if ((records.Configuration.Measure & Measure.Power) == Measure.Power)
                            {
                                phase1.AverageActivePower = ((powerSigns & 0x01) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                phase2.AverageActivePower = ((powerSigns & 0x02) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                phase3.AverageActivePower = ((powerSigns & 0x04) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                i += 0x04;
                            }
                            if ((records.Configuration.Measure & Measure.ReactivePower) == Measure.ReactivePower)
                            {
                                phase1.AverageReactivePower = ((powerSigns & 0x08) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                phase2.AverageReactivePower = ((powerSigns & 0x10) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                phase3.AverageReactivePower = ((powerSigns & 0x20) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                i += 0x04;
                            }
                            // When MinimumMaximum is set, a sign byte and the minimum values come
                            // first, then a second sign byte and the maximum values; each sign
                            // byte applies only to the values directly after it.
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                powerSigns = record[i];
                                i++;
                                if ((records.Configuration.Measure & Measure.Power) == Measure.Power)
                                {
                                    phase1.MinimumActivePower = ((powerSigns & 0x01) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase2.MinimumActivePower = ((powerSigns & 0x02) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase3.MinimumActivePower = ((powerSigns & 0x04) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    i += 0x04;
                                }
                                if ((records.Configuration.Measure & Measure.ReactivePower) == Measure.ReactivePower)
                                {
                                    phase1.MinimumReactivePower = ((powerSigns & 0x08) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase2.MinimumReactivePower = ((powerSigns & 0x10) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase3.MinimumReactivePower = ((powerSigns & 0x20) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    i += 0x04;
                                }
                                // Reading a new sign byte here replaces the minimum block's signs,
                                // so the maximum values never take their sign from the minimum
                                // block.
                                powerSigns = record[i];
                                i++;
                                if ((records.Configuration.Measure & Measure.Power) == Measure.Power)
                                {
                                    phase1.MaximumActivePower = ((powerSigns & 0x01) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase2.MaximumActivePower = ((powerSigns & 0x02) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase3.MaximumActivePower = ((powerSigns & 0x04) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    i += 0x04;
                                }
                                if ((records.Configuration.Measure & Measure.ReactivePower) == Measure.ReactivePower)
                                {
                                    phase1.MaximumReactivePower = ((powerSigns & 0x08) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase2.MaximumReactivePower = ((powerSigns & 0x10) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase3.MaximumReactivePower = ((powerSigns & 0x20) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    i += 0x04;
                                }
                            }
                            // The momentary power block comes last with its own sign byte; it is
                            // read only when MeasureType includes Momentary, and otherwise the
                            // momentary power fields keep whatever the new Phase objects held.
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                powerSigns = record[i];
                                i++;
                                if ((records.Configuration.Measure & Measure.Power) == Measure.Power)
                                {
                                    phase1.MomentaryActivePower = ((powerSigns & 0x01) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase2.MomentaryActivePower = ((powerSigns & 0x02) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase3.MomentaryActivePower = ((powerSigns & 0x04) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    i += 0x04;
                                }
                                if ((records.Configuration.Measure & Measure.ReactivePower) == Measure.ReactivePower)
                                {
                                    phase1.MomentaryReactivePower = ((powerSigns & 0x08) != 0 ? -1 : 1) * (((record[i + 3] & 0x03) << 8) + record[i]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase2.MomentaryReactivePower = ((powerSigns & 0x10) != 0 ? -1 : 1) * (((record[i + 3] & 0x0C) << 6) + record[i + 1]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    phase3.MomentaryReactivePower = ((powerSigns & 0x20) != 0 ? -1 : 1) * (((record[i + 3] & 0x30) << 4) + record[i + 2]) * 250 * records.Configuration.CurrentTransformerTransmissionValue / 1000d;
                                    i += 0x04;
                                }
                            }
                        }
                        //частота
                        if ((records.Configuration.Measure & Measure.Frequency) == Measure.Frequency)
                        {
                            // Frequency is written as average, then optional minimum and maximum,
                            // then optional momentary, each two bytes of hundredths; with every
                            // flag set this is eight bytes.
                            averageFrequency = ((record[i + 1] << 8) + record[i]) / 100d;
                            i += 0x02;
                            // The min and max frequency fields are set only in this layout; for
                            // Seconds records they stay at the 0 assigned at the start.
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                minimumFrequency = ((record[i + 1] << 8) + record[i]) / 100d;
                                i += 0x02;
                                maximumFrequency = ((record[i + 1] << 8) + record[i]) / 100d;
                                i += 0x02;
                            }
                            // Only this momentary read sets momentaryFrequency in the longer
                            // layout; without the Momentary flag it stays 0.
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                momentaryFrequency = ((record[i + 1] << 8) + record[i]) / 100d;
                                i += 0x02;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds one row: the timestamp, a four-character event column, then measurement columns
        /// chosen by the current Configuration. Each column ends with ";", except the last one in a
        /// Minutes row. Numeric formatting uses the current culture, so the decimal separator
        /// follows the thread's culture.
        /// </summary>
        public string ConvertToPrn()
        {
            //*.prn
            //*.paf
            string str = String.Empty;
            //запись даты
            str += recordDateTime.ToString("yy-MM-dd HH:mm:ss.fff") + ";";
            //основной сегмент
            //запись события
            switch (recordEvent)
            {
                // The event column places one letter in a fixed position: S in the first for
                // Start, O in the second for Stop, Z in the third for Suspend, P in the fourth for
                // Resume.
                case Event.Start:
                    str += "S   ;";
                    break;
                case Event.Stop:
                    str += " O  ;";
                    break;
                case Event.Suspend:
                    str += "  Z ;";
                    break;
                case Event.Resume:
                    str += "   P;";
                    break;
                // The switch matches single flags only, so a combination such as Start | Stop, or
                // no event at all, writes four blanks.
                default:
                    str += "    ;";
                    break;
            }
            // Only a pure Suspend record stops after the event column. A record whose flags
            // include Suspend together with another flag still gets all its measurement columns.
            if (recordEvent != Event.Suspend)
            {
                // Only Seconds and Minutes produce measurement columns; any other Interval value
                // ends the row after the event column, even though the constructor decoded those
                // records with the longer layout.
                switch (records.Configuration.Interval)
                {
                    case Interval.Seconds:
                        {
                            // The column order here differs from the byte order in the
                            // constructor: voltage, current, active and reactive power, frequency,
                            // then energy, and after those the derived per-phase and three-phase
                            // columns.
                            if ((records.Configuration.Measure & Measure.Voltage) == Measure.Voltage)
                            { //3
                                str += phase1.MomentaryVoltage + ";" + phase2.MomentaryVoltage + ";" + phase3.MomentaryVoltage + ";";
                            }
                            if ((records.Configuration.Measure & Measure.Current) == Measure.Current)
                            { //4
                                // The "0.#" format keeps at most one decimal and drops a trailing
                                // zero, so 6000 prints as "6000" and 12.25 rounds to one decimal.
                                str += phase1.MomentaryCurrent.ToString("0.#") + ";" + phase2.MomentaryCurrent.ToString("0.#") + ";" + phase3.MomentaryCurrent.ToString("0.#") + ";";
                            }
                            if ((records.Configuration.Measure & Measure.Power) == Measure.Power)
                            { //5-6
                                str += phase1.MomentaryActivePower.ToString("0.0") + ";" + phase2.MomentaryActivePower.ToString("0.0") + ";" + phase3.MomentaryActivePower.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.Measure & Measure.ReactivePower) == Measure.ReactivePower)
                            { //7-8
                                str += phase1.MomentaryReactivePower.ToString("0.0") + ";" + phase2.MomentaryReactivePower.ToString("0.0") + ";" + phase3.MomentaryReactivePower.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.Measure & Measure.Frequency) == Measure.Frequency)
                            { //9
                                // Seconds rows print only the momentary frequency, because the
                                // Seconds layout decodes no average, minimum or maximum.
                                str += momentaryFrequency.ToString("0.00") + ";";
                            }
                            if ((records.Configuration.Measure & Measure.Energy) == Measure.Energy)
                            { //10-12
                                // The "E" format gives scientific notation with six decimals, for
                                // example 0.01234 prints as 1.234000E-002.
                                str += phase1.Energy.ToString("E") + ";" + phase2.Energy.ToString("E") + ";" + phase3.Energy.ToString("E") + ";";
                            }
                            // Power factor and tangent are written only when both active and
                            // reactive power are configured; each adds three columns.
                            if ((records.Configuration.Measure & (Measure.Power | Measure.ReactivePower)) == (Measure.Power | Measure.ReactivePower))
                            { //13-15
                                str += phase1.PowerFactor.ToString("0.00") + ";" + phase2.PowerFactor.ToString("0.00") + ";" + phase3.PowerFactor.ToString("0.00") + ";";
                            }
                            if ((records.Configuration.Measure & (Measure.Power | Measure.ReactivePower)) == (Measure.Power | Measure.ReactivePower))
                            { //16-18
                                str += phase1.Tangent.ToString("0.0") + ";" + phase2.Tangent.ToString("0.0") + ";" + phase3.Tangent.ToString("0.0") + ";";
                            }
                            // Apparent power columns need both voltage and current to be
                            // configured.
                            if ((records.Configuration.Measure & (Measure.Voltage | Measure.Current)) == (Measure.Voltage | Measure.Current))
                            { //19-21
                                str += phase1.ApparentPower.ToString("0.0") + ";" + phase2.ApparentPower.ToString("0.0") + ";" + phase3.ApparentPower.ToString("0.0") + ";";
                            }
                            // The three-phase totals use the ascending-order sums defined above,
                            // with one column each for active and reactive power.
                            if ((records.Configuration.Measure & (Measure.Power)) == (Measure.Power))
                            { //22
                                str += MomentaryActivePowerFor3Phase.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.Measure & (Measure.ReactivePower)) == (Measure.ReactivePower))
                            { //23
                                str += MomentaryReactivePowerFor3Phase.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.Measure & Measure.Energy) == Measure.Energy)
                            { //24
                                // The three-phase energy total uses "E15", fifteen decimals, which
                                // is more precise than the six-decimal per-phase energy columns.
                                str += EnergyFor3Phase.ToString("E15") + ";";
                            }
                        }
                        break;
                    // Minutes rows group the values per phase, with each phase's average, optional
                    // min and max, and optional momentary value side by side, instead of the
                    // value-type blocks used in the byte layout.
                    case Interval.Minutes:
                        if ((records.Configuration.Measure & Measure.Voltage) == Measure.Voltage)
                        {
                            //1-2-3 фаза - 1 (напряжение)
                            str += phase1.AverageVoltage + ";";
                            // The min/max columns follow the same MeasureType flag that controlled
                            // parsing, so a row has as many columns as the record had decoded
                            // groups.
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase1.MinimumVoltage + ";";
                                str += phase1.MaximumVoltage + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase1.MomentaryVoltage + ";";
                            }
                            //4-5-6 фаза - 2 (напряжение)
                            str += phase2.AverageVoltage + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase2.MinimumVoltage + ";";
                                str += phase2.MaximumVoltage + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase2.MomentaryVoltage + ";";
                            }
                            //7-8-9 фаза - 3 (напряжение)
                            str += phase3.AverageVoltage + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase3.MinimumVoltage + ";";
                                str += phase3.MaximumVoltage + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase3.MomentaryVoltage + ";";
                            }
                        }
                        // The current columns repeat the per-phase grouping of the voltage
                        // columns, formatted with "0.#".
                        if ((records.Configuration.Measure & Measure.Current) == Measure.Current)
                        {
                            //10-11-12 фаза - 1 (ток)
                            str += phase1.AverageCurrent.ToString("0.#") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase1.MinimumCurrent.ToString("0.#") + ";";
                                str += phase1.MaximumCurrent.ToString("0.#") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase1.MomentaryCurrent.ToString("0.#") + ";";
                            }
                            //13-14-15 фаза - 2 (ток)
                            str += phase2.AverageCurrent.ToString("0.#") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase2.MinimumCurrent.ToString("0.#") + ";";
                                str += phase2.MaximumCurrent.ToString("0.#") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase2.MomentaryCurrent.ToString("0.#") + ";";
                            }
                            //16-17-18 фаза - 3 (ток)
                            str += phase3.AverageCurrent.ToString("0.#") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase3.MinimumCurrent.ToString("0.#") + ";";
                                str += phase3.MaximumCurrent.ToString("0.#") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase3.MomentaryCurrent.ToString("0.#") + ";";
                            }
                        }
                        // The active power columns are grouped per phase as average, optional min
                        // and max, and optional momentary, formatted to one decimal.
                        if ((records.Configuration.Measure & Measure.Power) == Measure.Power)
                        {
                            //19-20-21 фаза - 1 (акт.мощность)
                            str += phase1.AverageActivePower.ToString("0.0") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase1.MinimumActivePower.ToString("0.0") + ";";
                                str += phase1.MaximumActivePower.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase1.MomentaryActivePower.ToString("0.0") + ";";
                            }
                            //22-23-24 фаза - 2 (акт.мощность)
                            str += phase2.AverageActivePower.ToString("0.0") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase2.MinimumActivePower.ToString("0.0") + ";";
                                str += phase2.MaximumActivePower.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase2.MomentaryActivePower.ToString("0.0") + ";";
                            }
                            //25-26-27 фаза - 3 (акт.мощность)
                            str += phase3.AverageActivePower.ToString("0.0") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase3.MinimumActivePower.ToString("0.0") + ";";
                                str += phase3.MaximumActivePower.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase3.MomentaryActivePower.ToString("0.0") + ";";
                            }
                        }
                        if ((records.Configuration.Measure & Measure.ReactivePower) == Measure.ReactivePower)
                        {
                            //28-29-30 фаза - 1 (рек.Мощность)
                            str += phase1.AverageReactivePower.ToString("0.0") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase1.MinimumReactivePower.ToString("0.0") + ";";
                                str += phase1.MaximumReactivePower.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase1.MomentaryReactivePower.ToString("0.0") + ";";
                            }
                            //31-32-33 фаза - 2 (рек.Мощность)
                            str += phase2.AverageReactivePower.ToString("0.0") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase2.MinimumReactivePower.ToString("0.0") + ";";
                                str += phase2.MaximumReactivePower.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase2.MomentaryReactivePower.ToString("0.0") + ";";
                            }
                            //34-35-36 фаза - 3 (рек.Мощность)
                            str += phase3.AverageReactivePower.ToString("0.0") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += phase3.MinimumReactivePower.ToString("0.0") + ";";
                                str += phase3.MaximumReactivePower.ToString("0.0") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += phase3.MomentaryReactivePower.ToString("0.0") + ";";
                            }
                        }
                        // The frequency columns use the public properties, which return the same
                        // fields decoded in the constructor, in the order average, min and max,
                        // momentary.
                        if ((records.Configuration.Measure & Measure.Frequency) == Measure.Frequency)
                        {
                            str += AverageFrequency.ToString("0.00") + ";";
                            if ((records.Configuration.MeasureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum)
                            {
                                //мин макс
                                str += MinimumFrequency.ToString("0.00") + ";";
                                str += MaximumFrequency.ToString("0.00") + ";";
                            }
                            if ((records.Configuration.MeasureType & MeasureType.Momentary) == MeasureType.Momentary)
                            {
                                str += MomentaryFrequency.ToString("0.00") + ";";
                            }
                        }
                        // The derived columns from here on match the Seconds row, except that
                        // energy is placed after frequency instead of before.
                        if ((records.Configuration.Measure & Measure.Energy) == Measure.Energy)
                        {
                            str += phase1.Energy.ToString("E") + ";" + phase2.Energy.ToString("E") + ";" + phase3.Energy.ToString("E") + ";";
                        }
                        if ((records.Configuration.Measure & (Measure.Power | Measure.ReactivePower)) == (Measure.Power | Measure.ReactivePower))
                        {
                            str += phase1.PowerFactor.ToString("0.00") + ";" + phase2.PowerFactor.ToString("0.00") + ";" + phase3.PowerFactor.ToString("0.00") + ";";
                        }
                        if ((records.Configuration.Measure & (Measure.Power | Measure.ReactivePower)) == (Measure.Power | Measure.ReactivePower))
                        {
                            str += phase1.Tangent.ToString("0.0") + ";" + phase2.Tangent.ToString("0.0") + ";" + phase3.Tangent.ToString("0.0") + ";";
                        }
                        if ((records.Configuration.Measure & (Measure.Voltage | Measure.Current)) == (Measure.Voltage | Measure.Current))
                        {
                            str += phase1.ApparentPower.ToString("0.0") + ";" + phase2.ApparentPower.ToString("0.0") + ";" + phase3.ApparentPower.ToString("0.0") + ";";
                        }
                        // The three-phase power totals are built from momentary values, so without
                        // the Momentary flag they sum whatever the momentary fields held after
                        // construction.
                        if ((records.Configuration.Measure & (Measure.Power)) == (Measure.Power))
                        {
                            str += MomentaryActivePowerFor3Phase.ToString("0.0") + ";";
                        }
                        if ((records.Configuration.Measure & (Measure.ReactivePower)) == (Measure.ReactivePower))
                        {
                            str += MomentaryReactivePowerFor3Phase.ToString("0.0") + ";";
                        }
                        if ((records.Configuration.Measure & Measure.Energy) == Measure.Energy)
                        {
                            // Unlike the Seconds row, this last field has no trailing separator.
                            str += EnergyFor3Phase.ToString("E15");
                        }
                        break;
                    // Other Interval values add no columns here.
                    default:
                        break;
                }
            }
            return str;
        }

        /// <summary>
        /// Returns the original byte array reference held since construction; changing its contents
        /// does not update the values already decoded.
        /// </summary>
        public byte[] Get()
        {
            return binaryRepresentation;
        }
    }
}
