/*
 * Holds a measurement configuration and moves it between properties and a binary block. The byte[]
 * constructor decodes bytes 0 to 88 of a block. ConvertToR2X, also reached through Get, writes a
 * 123-byte block back, starting from the block last decoded. RecordLength and
 * CurrentTransformerTransmissionValue are derived values: RecordLength is recomputed by
 * CalculateRecordLength whenever Interval, Measure or MeasureType changes, and the factor is
 * looked up from the transformer enum. ConvertToPrn builds a column header line from the same
 * flags, and Clone copies everything through the protected copy constructor.
 */
using System;
using System.IO.Ports;
using System.ComponentModel;

namespace Rem
{
	/// <summary>
    /// Konfiguracja rejestratora energii elektrycznej
	/// </summary>
    public class Configuration : ICloneable
	{
        #region Properties

        /// <summary>
        /// Opis rozpoczętych badań
        /// </summary>
        private string description = string.Empty;

        /// <summary>
        /// Pobiera reprezentację ciągu olsługującego opis rozpoczętych badań
        /// </summary>
        [Description("Description of the measurement session")]
        [Category("Settings")]
        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                // No length limit or trimming here. ConvertToR2X writes only the first 60
                // characters, pads shorter text with spaces, and keeps just the low 8 bits of each
                // character. A description decoded by the byte constructor is always 60 characters
                // long, padding included.
                if (this.description != value)
                    this.description = value;
            }
        }

        /// <summary>
        /// Rodzaj przedziału pomiarowego
        /// </summary>
        private Interval interval;

        /// <summary>
        /// Pobiera rodzaj przedziału pomiarowego
        /// </summary>
        [Description("Indicates interval of sampling")]
        [Category("Settings")]
        public Interval Interval
        {
            get
            {
                return this.interval;
            }
            set
            {
                if (this.interval != value)
                {
                    this.interval = value;
                    // Keeps RecordLength in step with the new interval. Switching from Seconds to
                    // Minutes makes CalculateRecordLength start counting the MeasureType extras.
                    // Sampling keeps its value and is not adjusted to the new interval.
                    this.recordLength = Configuration.CalculateRecordLength(this.interval, this.measure, this.measureType);
                }
            }
        }

        /// <summary>
        /// Przedział Sampling
        /// </summary>
        private TimeSpan sampling = new TimeSpan(0, 0, 1);

        /// <summary>
        /// Pobiera przedział Sampling
        /// </summary>
        [Description("Time of sampling")]
        [Category("Settings")]
        public TimeSpan Sampling
        {
            get
            {
                return this.sampling;
            }
            set
            {
                // Any TimeSpan is accepted here. ConvertToR2X later casts the whole minutes or
                // seconds to a byte. For example, 250 ms under Seconds gives TotalSeconds 0.25, so
                // the byte is 0, which the byte constructor reads back as 250 ms. Under Minutes, 5
                // minutes becomes 0x85.
                if (this.sampling != value)
                    this.sampling = value;
            }
        }

        /// <summary>
        /// Warunek pierwszy
        /// </summary>
        private Condition condition1 = new Condition();

        /// <summary>
        /// Pobiera warunek pierwszy
        /// </summary>
        [Description("First condition of conditional registration")]
        [Category("Settings")]
        public Condition Condition1
        {
            get
            {
                return this.condition1;
            }
            set
            {
                if (this.condition1 != value)
                    this.condition1 = value;
            }
        }

        /// <summary>
        /// Warunek drugi
        /// </summary>
        private Condition condition2 = new Condition();

        /// <summary>
        /// Pobiera warunek drugi
        /// </summary>
        [Description("Second condition of conditional registration")]
        [Category("Settings")]
        public Condition Condition2
        {
            get
            {
                return this.condition2;
            }
            set
            {
                if (this.condition2 != value)
                    this.condition2 = value;
            }
        }

        /// <summary>
        /// Współczynnik transformatora prądowego
        /// </summary>
        private CurrentTransformerTransmission currentTransformerTransmission = CurrentTransformerTransmission.CTT500;

        /// <summary>
        /// Wartość trasmisji transformatora prądowego
        /// </summary>
        private double currentTransformerTransmissionValue = 1.0;
        
        /// <summary>
        /// Pobiera przekładnię transformatora prądowego
        /// </summary>
        [Description("Value of current transformer transmission")]
        [Category("Settings")]
        public double CurrentTransformerTransmissionValue
        {
            // There is no setter, so the factor changes only through the
            // CurrentTransformerTransmission setter or the byte constructor. Both map the enum
            // with the same table.
            get
            {
                return this.currentTransformerTransmissionValue;
            }
        }

        /// <summary>
        /// Pobiera przekładnię transformatora prądowego
        /// </summary>
        [Description("Current transformer transmission")]
        [Category("Settings")]
        public CurrentTransformerTransmission CurrentTransformerTransmission
        {
            get
            {
                return this.currentTransformerTransmission;
            }
            set
            {
                if (this.currentTransformerTransmission != value)
                {
                    this.currentTransformerTransmission = value;
                    // Each factor is scaled so that CTT500 is 1.0: for example, CTT1000 gives 2.0
                    // and CTT100 gives 0.2. An enum value with no case here leaves the previous
                    // factor in place while the enum field still takes the new value.
                    switch (this.currentTransformerTransmission)
                    {
                        case CurrentTransformerTransmission.CTT100:
                            this.currentTransformerTransmissionValue = 0.2;
                            break;

                        case CurrentTransformerTransmission.CTT200:
                            this.currentTransformerTransmissionValue = 0.4;
                            break;

                        case CurrentTransformerTransmission.CTT300:
                            this.currentTransformerTransmissionValue = 0.6;
                            break;

                        case CurrentTransformerTransmission.CTT500:
                            this.currentTransformerTransmissionValue = 1.0;
                            break;

                        case CurrentTransformerTransmission.CTT600:
                            this.currentTransformerTransmissionValue = 1.2;
                            break;

                        case CurrentTransformerTransmission.CTT1000:
                            this.currentTransformerTransmissionValue = 2.0;
                            break;

                        case CurrentTransformerTransmission.CTT2000:
                            this.currentTransformerTransmissionValue = 4.0;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Rodzaj pomierzonych wartości 
        /// </summary>
        private Measure measure = Measure.Voltage;

        /// <summary>
        /// Rodzaj pomiarów
        /// </summary>
        private MeasureType measureType;

        /// <summary>
        /// Pobiera rodzaj pomierzonych wartości
        /// </summary>
        [Description("Type of measure")]
        [Category("Settings")]
        public MeasureType MeasureType
        {
            get
            {
                return this.measureType;
            }
            set
            {
                if (this.measureType != value)
                {
                    this.measureType = value;
                    // RecordLength is recalculated whenever interval, measure or measure type
                    // changes, so it matches the new record layout.
                    this.recordLength = Configuration.CalculateRecordLength(this.interval, this.measure, this.measureType);
                }
            }
        }

        /// <summary>
        /// Rodzaj pomierzonych wartości
        /// </summary>
        [Description("Indicates the measured values")]
        [Category("Settings")]
        public Measure Measure
        {
            get
            {
                return this.measure;
            }
            set
            {
                if (this.measure != value)
                {
                    this.measure = value;
                    // Worked example: adding Energy to a Seconds configuration that measures only
                    // Voltage raises RecordLength from 7 + 4 = 11 to 11 + 15 = 26.
                    this.recordLength = Configuration.CalculateRecordLength(this.interval, this.measure, this.measureType);
                }
            }
        }

        /// <summary>
        /// Data i czas startu pomiarów
        /// </summary>
        private DateTime start = new DateTime(2000, 1, 1);

        /// <summary>
        /// pobiera datę i czas startu pomiarów
        /// </summary>
        [Description("Indicates start time and date of automatic measurement")]
        [Category("Settings")]
        public DateTime Start
        {
            get
            {
                return this.start;
            }
            set
            {
                // Start's initial value equals AutomaticMeasureOff. Leaving Start unset, or
                // setting it back to that value, makes ConvertToR2X write all six of its bytes as
                // 0xFF.
                if (this.start != value)
                    this.start = value;
            }
        }

        /// <summary>
        /// Data i czas stopu pomiarów
        /// </summary>
        private DateTime stop = new DateTime(2000, 1, 1);

        /// <summary>
        /// Pobiera datę i czas stopu pomiarów
        /// </summary>
        [Description("Indicates stop time and date of automatic measurement")]
        [Category("Settings")]
        public DateTime Stop
        {
            get
            {
                return this.stop;
            }
            set
            {
                // Follows the same rule as Start: a value equal to AutomaticMeasureOff is written
                // as six 0xFF bytes at offset 78.
                if (this.stop != value)
                    this.stop = value;
            }
        }

        /// <summary>
        /// Rodzielczość napięcia
        /// </summary>
        private Resolution voltageResolution = new Resolution();

        /// <summary>
        /// Pobiera rodzielczość napięcia
        /// </summary>
        [Description("Voltage resolution value")]
        [Category("Settings")]
        public Resolution VoltageResolution
        {
            get
            {
                return this.voltageResolution;
            }
            set
            {
                if (this.voltageResolution != value)
                    this.voltageResolution = value;
            }
        }

        /// <summary>
        /// Rodzielczość prądu
        /// </summary>
        private Resolution currentResolution = new Resolution();

        /// <summary>
        /// Pobiera rodzielczość prądu
        /// </summary>
        [Description("Curent resolution value")]
        [Category("Settings")]
        public Resolution CurrentResolution
        {
            get
            {
                return this.currentResolution;
            }
            set
            {
                if (this.currentResolution != value)
                    this.currentResolution = value;
            }
        }

        /// <summary>
        /// Rodzielczość mocy czynnej
        /// </summary>
        private Resolution powerResolution = new Resolution();

        /// <summary>
        /// Pobiera rodzielczość mocy czynnej
        /// </summary>
        [Description("Power resolution value")]
        [Category("Settings")]
        public Resolution PowerResolution
        {
            get
            {
                return this.powerResolution;
            }
            set
            {
                if (this.powerResolution != value)
                    this.powerResolution = value;
            }
        }

        /// <summary>
        /// Rodzielczość mocy biernej
        /// </summary>
        private Resolution reactivePowerResolution = new Resolution();

        /// <summary>
        /// Pobiera rodzielczość mocy biernej
        /// </summary>
        [Description("Reactive power resolution value")]
        [Category("Settings")]
        public Resolution ReactivePowerResolution
        {
            get
            {
                return this.reactivePowerResolution;
            }
            set
            {
                if (this.reactivePowerResolution != value)
                    this.reactivePowerResolution = value;
            }
        }

        /// <summary>
        /// Wartość długości rekordu danych
        /// </summary>
        private int recordLength;

        /// <summary>
        /// Pobiera długość rekordu danych
        /// </summary>
        [Description("Indicates length of data record")]
        [Category("Settings")]
        public int RecordLength
        {
            get
            {
                // There is no setter, because the value is derived. It is assigned only from
                // CalculateRecordLength or copied by the copy constructor. An object built with
                // the parameterless constructor keeps 0 here until Interval, Measure or
                // MeasureType is changed.
                return this.recordLength;
            }
        }

        /// <summary>
        /// Reprezentacja bajtowa konfiguracji
        /// </summary>
        private byte[] binaryRepresentation;
        #endregion

        /// <summary>
        /// Konstruuje nowy obiekt typu Configuration na podstawie wartości właściwości obiektu
        /// </summary>
        public Configuration()
            : base()
        {}

        /// <summary>
        /// Konstruuje nowy obiekt typu Configuration na podstawie reprezentacji bajtowej konfiguracji
        /// </summary>
        /// <param name="configuration">Reprezentancja bajtowa konfiguracji</param>
        public Configuration(byte[] configuration)
            : base()
		{
            // Właściwości (pola przechowujące wartości właściwości) odpowiadające za obsługę aktualnej reprezentacji binarnej
            this.binaryRepresentation = configuration;

            // Ustawianie opisu
            char[] description = new char[60];
            // Each of bytes 0 to 59 becomes one char with the same code, so padding and zero bytes
            // stay in the string. A null array fails at the first index, and an array shorter than
            // 89 bytes throws IndexOutOfRangeException partway through this constructor.
            for (uint i = 0; i < description.Length; i++)
                description[i] = (char)configuration[i];
            this.description = new string(description);

            // Bit 7 of byte 60 selects the interval. When it is set, the minutes are in the low
            // four bits. When it is clear, the seconds are in the low seven bits.
            if ((configuration[60] & 0x80) != 0)
            {
                // Bits 4 to 6 are ignored. For example, 0x85 gives 5 minutes, while 0x80 carries 0
                // minutes and throws.
                int sampling = configuration[60] & 0x0F;
                if (sampling == 0)
                    throw new ArgumentOutOfRangeException("Sampling - minutes", sampling, "Wartość minut może znajdować się tylko w przedziale 1 - 15, konfiguracja uszkodzona");
                this.interval = Interval.Minutes;
                this.sampling = new TimeSpan(0, sampling, 0);
            }
            else
            {
                // For example, 0x3C gives 60 seconds. The value 0 is the code for 250 ms, and
                // values 121 to 127 throw.
                int sampling = configuration[60] & 0x7F;
                if (sampling > 120)
                    throw new ArgumentOutOfRangeException("Sampling - seconds", sampling, "Wartość sekund może znajdować się tylko w przedziale 0 (oznacza 0.25), 1 - 120, konfiguracja uszkodzona");
                this.interval = Interval.Seconds;                 
                // Zero is the only code that maps to a fraction of a second; every other accepted
                // value is whole seconds.
                if (sampling == 0)
                    this.sampling = new TimeSpan(0, 0, 0, 0, 250);
                else
                    this.sampling = new TimeSpan(0, 0, sampling);
            }
            // Each condition receives five bytes. ConvertToR2X writes ValueMinimum at 61 and 63
            // and ValueMaximum at 65 and 67, so the two conditions' pairs are interleaved. Each
            // condition's Type byte sits at 69 or 70.
            this.condition1 = new Condition(new byte[] { configuration[61], configuration[62], configuration[65], configuration[66], configuration[69] });
            this.condition2 = new Condition(new byte[] { configuration[63], configuration[64], configuration[67], configuration[68], configuration[70] });
            
            // Only the low three bits are read. A value with no case below stores the enum but
            // keeps the field's initial factor of 1.0.
            this.currentTransformerTransmission = (CurrentTransformerTransmission)(configuration[71] & 0x7);
            switch (this.currentTransformerTransmission)
            {
                case CurrentTransformerTransmission.CTT100:
                    this.currentTransformerTransmissionValue = 0.2;
                    break;

                case CurrentTransformerTransmission.CTT200:
                    this.currentTransformerTransmissionValue = 0.4;
                    break;

                case CurrentTransformerTransmission.CTT300:
                    this.currentTransformerTransmissionValue = 0.6;
                    break;

                case CurrentTransformerTransmission.CTT500:
                    this.currentTransformerTransmissionValue = 1.0;
                    break;

                case CurrentTransformerTransmission.CTT600:
                    this.currentTransformerTransmissionValue = 1.2;
                    break;

                case CurrentTransformerTransmission.CTT1000:
                    this.currentTransformerTransmissionValue = 2.0;
                    break;

                case CurrentTransformerTransmission.CTT2000:
                    this.currentTransformerTransmissionValue = 4.0;
                    break;
            }

            // A 0xFF in any of the six bytes marks automatic measurement as off. Otherwise bytes
            // 72 to 77 are second, minute, hour, day, month, and the year counted from 2000, each
            // passed through Bcd.ToDec. A decoded combination that is not a valid date makes the
            // DateTime constructor throw ArgumentOutOfRangeException.
            if (configuration[72] == 255 || configuration[73] == 255 || configuration[74] == 255 || configuration[75] == 255 || configuration[76] == 255 || configuration[77] == 255)
                this.start = Configuration.AutomaticMeasureOff;
            else
                this.start = new DateTime(2000 + Bcd.ToDec(configuration[77]), Bcd.ToDec(configuration[76]), Bcd.ToDec(configuration[75]), Bcd.ToDec(configuration[74]), Bcd.ToDec(configuration[73]), Bcd.ToDec(configuration[72]));
            // Bytes 78 to 83 use the same layout and the same 0xFF rule, for the stop time.
            if (configuration[78] == 255 || configuration[79] == 255 || configuration[80] == 255 || configuration[81] == 255 || configuration[82] == 255 || configuration[83] == 255)
                this.stop = Configuration.AutomaticMeasureOff;
            else
                this.stop = new DateTime(2000 + Bcd.ToDec(configuration[83]), Bcd.ToDec(configuration[82]), Bcd.ToDec(configuration[81]), Bcd.ToDec(configuration[80]), Bcd.ToDec(configuration[79]), Bcd.ToDec(configuration[78]));

            // A byte argument picks the Resolution(byte) overload, not Resolution(int). Bit 7 set
            // gives an inactive resolution with level 0; otherwise the level is the low two bits.
            this.voltageResolution = new Resolution(configuration[84]);
            this.currentResolution = new Resolution(configuration[85]);
            this.powerResolution = new Resolution(configuration[86]);
            this.reactivePowerResolution = new Resolution(configuration[87]);

            // Byte 88 packs both values. The Measure flags are taken from the upper six bits and
            // the MeasureType flags from the low two bits, and ConvertToR2X ORs them back into one
            // byte.
            this.measure = (Measure)(configuration[88] & 0xFC);
            this.measureType = (MeasureType)(configuration[88] & 0x03);
            // This must come last, after interval, measure and measureType have all been decoded,
            // because the length depends on all three.
            this.recordLength = Configuration.CalculateRecordLength(this.interval, this.measure, this.measureType);
		}

        /// <summary>
        /// Konstruktor kopiujący
        /// </summary>
        /// <param name="configuration">Obiekt konfiguracji która ma zostać skopiowana</param>
        protected Configuration(Configuration configuration)
        {
            // The stored block is duplicated, so the copy never shares the array with the source.
            // A null block stays null, which leaves ConvertToR2X starting the copy from zeros.
            this.binaryRepresentation = configuration.binaryRepresentation == null ? null : (byte[])configuration.binaryRepresentation.Clone();

            this.description = configuration.description;

            this.interval = configuration.interval;
            this.sampling = configuration.sampling;

            // Conditions are taken through Condition.Clone rather than assigned, so the copy does
            // not hold the source's condition references directly.
            this.condition1 = (Condition)configuration.condition1.Clone();
            this.condition2 = (Condition)configuration.condition2.Clone();

            this.currentTransformerTransmission = configuration.currentTransformerTransmission;
            this.currentTransformerTransmissionValue = configuration.currentTransformerTransmissionValue;

            this.start = configuration.start;
            this.stop = configuration.stop;

            // Resolution.Clone returns a new Resolution, so changing Active or Value on the copy
            // leaves the source unchanged.
            this.voltageResolution = (Resolution)configuration.voltageResolution.Clone();
            this.currentResolution = (Resolution)configuration.currentResolution.Clone();
            this.powerResolution = (Resolution)configuration.powerResolution.Clone();
            this.reactivePowerResolution = (Resolution)configuration.reactivePowerResolution.Clone();

            this.measure = configuration.measure;
            this.measureType = configuration.measureType;
            // Copied as is rather than recalculated from the copied interval, measure and measure
            // type.
            this.recordLength = configuration.recordLength;
        }

        /// <summary>
        /// Data wyłączenia rejestratora to nie określona automatyczne wyłączenie rejestratora - rejestratro nie pracuje automatycznie
        /// </summary>
        public static DateTime AutomaticMeasureOff = new DateTime(2000, 1, 1);

        /// <summary>
        /// Wylicza długość rekordu danych na podstawie określonych parametrów pomiarów
        /// </summary>
        /// <param name="interval">Interwał pomiarowy</param>
        /// <param name="measure">Wielkości pomierzone</param>
        /// <param name="measureType">Rodzaj pomiarów</param>
        /// <returns>wylicza długość rekordu danych na podstawie określonych parametrów pomiarów</returns>
        public static int CalculateRecordLength(Interval interval, Measure measure, MeasureType measureType)
        {
            int result = 7;     // 1 nagłówek + 4 czas( Date + Time ) + 2 flagi(Normalny, Minimum, Maksimum)
            // The Seconds branch ignores measureType. For example, Voltage, Current and Power give
            // 7 + 4 + 4 + 1 + 4 = 20 bytes.
            if (interval == Interval.Seconds)
            {
                if ((measure & Measure.Voltage) != 0)
                    result += 4;
                if ((measure & Measure.Current) != 0)
                    result += 4;
                // One extra byte is counted once when either power flag is set, and it is shared
                // by Power and ReactivePower.
                if ((measure & Measure.Power) != 0 || (measure & Measure.ReactivePower) != 0)
                {
                    result += 1;
                    if ((measure & Measure.Power) != 0)
                        result += 4;
                    if ((measure & Measure.ReactivePower) != 0)
                        result += 4;
                }
                if ((measure & Measure.Frequency) != 0)
                    result += 2;
            }
            else
            {
                // Minutes recording adds the MeasureType extras for each quantity. For example,
                // Voltage with both MinimumMaximum and Momentary gives 7 + 4 + 8 + 4 = 23 bytes.
                if ((measure & Measure.Voltage) != 0)
                {
                    result += 4;
                    if ((measureType & MeasureType.MinimumMaximum) != 0)
                        result += 8;
                    if ((measureType & MeasureType.Momentary) != 0)
                        result += 4;
                }
                if ((measure & Measure.Current) != 0)
                {
                    result += 4;
                    if ((measureType & MeasureType.MinimumMaximum) != 0)
                        result += 8;
                    if ((measureType & MeasureType.Momentary) != 0)
                        result += 4;
                }
                if ((measure & Measure.Power) != 0 || (measure & Measure.ReactivePower) != 0)
                {
                    result += 1;
                    if ((measure & Measure.Power) != 0)
                        result += 4;
                    if ((measure & Measure.ReactivePower) != 0)
                        result += 4;
                    // For power, MinimumMaximum adds 2 shared bytes plus 8 per power kind, and
                    // Momentary adds 1 shared byte plus 4 per kind. For example, Power and
                    // ReactivePower with MinimumMaximum only give 7 + 1 + 8 + 2 + 16 = 34.
                    if ((measureType & MeasureType.MinimumMaximum) != 0)
                    {
                        result += 2;
                        if ((measure & Measure.Power) != 0)
                            result += 8;
                        if ((measure & Measure.ReactivePower) != 0)
                            result += 8;
                    }
                    if ((measureType & MeasureType.Momentary) != 0)
                    {
                        result += 1;
                        if ((measure & Measure.Power) != 0)
                            result += 4;
                        if ((measure & Measure.ReactivePower) != 0)
                            result += 4;
                    }
                }
                // Frequency uses 2 bytes, plus 4 more for MinimumMaximum and 2 more for Momentary.
                // For example, with both types it takes 8 bytes.
                if ((measure & Measure.Frequency) != 0)
                {
                    result += 2;
                    if ((measureType & MeasureType.MinimumMaximum) != 0)
                        result += 4;
                    if ((measureType & MeasureType.Momentary) != 0)
                        result += 2;
                }
            }
            //  Energia jest zamierzone poza mechanizmami  powyżej,  gdyż  jej  wartoci  zawsze  są
            //  rejestrowane 15 bajtów.
            if ((measure & Measure.Energy) != 0)
                result += 15;

            return result;
        }

        #region Public Members

        /// <summary>
        /// Konwertuje konfiguraje do formatu PRN
        /// </summary>
        /// <returns>Ciąg reprezentujący konfiguracje w formacie PRN</returns>
        public string ConvertToPrn()
        {
            // Nagłówek
            string prnHeader = "\"Nr\";\"Data i czas\";\"Flagi\";";

            // Dane pojedyńczego pomiaru: nagłówek i decyminalna reprezentacja danych
            if (this.interval == Interval.Seconds)
            {
                // In the Seconds branch each measured quantity adds three columns ending in ch,
                // one per phase. The order of these columns is fixed and differs from the byte
                // order counted in CalculateRecordLength. For example, Voltage alone yields
                // "Nr";"Data i czas";"Flagi";"UL1ch";"UL2ch";"UL3ch" once the last semicolon is
                // trimmed.
                if ((this.measure & Measure.Voltage) == Measure.Voltage)
                    prnHeader += "\"UL1ch\";\"UL2ch\";\"UL3ch\";";
                if ((this.measure & Measure.Current) == Measure.Current)
                    prnHeader += "\"IL1ch\";\"IL2ch\";\"IL3ch\";";
                if ((this.measure & Measure.Power) == Measure.Power)
                    prnHeader += "\"PL1ch\";\"PL2ch\";\"PL3ch\";";
                if ((this.measure & Measure.ReactivePower) == Measure.ReactivePower)
                    prnHeader += "\"QL1ch\";\"QL2ch\";\"QL3ch\";";
                if ((this.measure & Measure.Frequency) == Measure.Frequency)
                    prnHeader += "\"fch\";";
                if ((this.measure & Measure.Energy) == Measure.Energy)
                    prnHeader += "\"EL1ch\";\"EL2ch\";\"EL3ch\";";
                // The PFL and tg groups appear only when Power and ReactivePower are both set, and
                // the SL group only when Voltage and Current are both set. A lone Power flag adds
                // no PFL or tg columns.
                if ((this.measure & (Measure.Power | Measure.ReactivePower)) == (Measure.Power | Measure.ReactivePower))
                    prnHeader += "\"PFL1ch\";\"PFL2ch\";\"PFL3ch\";";
                if ((this.measure & (Measure.Power | Measure.ReactivePower)) == (Measure.Power | Measure.ReactivePower))
                    prnHeader += "\"tgL1ch\";\"tgL2ch\";\"tgL3ch\";";
                if ((this.measure & (Measure.Voltage | Measure.Current)) == (Measure.Voltage | Measure.Current))
                    prnHeader += "\"SL1ch\";\"SL2ch\";\"SL3ch\";";
                // The single P3F, Q3F and E3F columns always follow all the per-phase groups.
                if ((this.measure & Measure.Power) == Measure.Power)
                    prnHeader += "\"P3F\";";
                if ((this.measure & Measure.ReactivePower) == Measure.ReactivePower)
                    prnHeader += "\"Q3F\";";
                if ((this.measure & Measure.Energy) == Measure.Energy)
                    prnHeader += "\"E3F\";";
            }

            // Dane pojedyńczego pomiaru: nagłówek i decyminalna reprezentacja danych
            if (this.interval == Interval.Minutes)
            {
                // In the Minutes branch, columns are grouped by phase: first the sr column, then
                // min and max when MinimumMaximum is set, then ch when Momentary is set, before
                // moving to the next phase. For example, Voltage with MinimumMaximum adds UL1sr,
                // UL1min, UL1max, UL2sr and so on.
                if ((this.measure & Measure.Voltage) == Measure.Voltage)
                {
                    prnHeader += "\"UL1sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"UL1min\";\"UL1max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"UL1ch\";" : string.Empty;
                    prnHeader += "\"UL2sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"UL2min\";\"UL2max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"UL2ch\";" : string.Empty;
                    prnHeader += "\"UL3sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"UL3min\";\"UL3max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"UL3ch\";" : string.Empty;
                }
                if ((this.measure & Measure.Current) == Measure.Current)
                {
                    prnHeader += "\"IL1sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"IL1min\";\"IL1max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"IL1ch\";" : string.Empty;
                    prnHeader += "\"IL2sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"IL2min\";\"IL2max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"IL2ch\";" : string.Empty;
                    prnHeader += "\"IL3sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"IL3min\";\"IL3max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"IL3ch\";" : string.Empty;
                }
                if ((this.measure & Measure.Power) == Measure.Power)
                {
                    prnHeader += "\"PL1sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"PL1min\";\"PL1max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"PL1ch\";" : string.Empty;
                    prnHeader += "\"PL2sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"PL2min\";\"PL2max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"PL2ch\";" : string.Empty;
                    prnHeader += "\"PL3sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"PL3min\";\"PL3max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"PL3ch\";" : string.Empty;
                }
                if ((this.measure & Measure.ReactivePower) == Measure.ReactivePower)
                {
                    prnHeader += "\"QL1sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"QL1min\";\"QL1max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"QL1ch\";" : string.Empty;
                    prnHeader += "\"QL2sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"QL2min\";\"QL2max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"QL2ch\";" : string.Empty;
                    prnHeader += "\"QL3sr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"QL3min\";\"QL3max\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"QL3ch\";" : string.Empty;
                }
                if ((this.measure & Measure.Frequency) == Measure.Frequency)
                {
                    prnHeader += "\"fsr\";";
                    prnHeader += (this.measureType & MeasureType.MinimumMaximum) == MeasureType.MinimumMaximum ? "\"fmin\";\"fmax\";" : string.Empty;
                    prnHeader += (this.measureType & MeasureType.Momentary) == MeasureType.Momentary ? "\"fch\";" : string.Empty;
                }
                // Energy, the combined groups and the P3F, Q3F and E3F totals match the Seconds
                // branch and do not vary with MeasureType.
                if ((this.measure & Measure.Energy) == Measure.Energy)
                    prnHeader += "\"EL1ch\";\"EL2ch\";\"EL3ch\";";
                if ((this.measure & (Measure.Power | Measure.ReactivePower)) == (Measure.Power | Measure.ReactivePower))
                    prnHeader += "\"PFL1ch\";\"PFL2ch\";\"PFL3ch\";";
                if ((this.measure & (Measure.Power | Measure.ReactivePower)) == (Measure.Power | Measure.ReactivePower))
                    prnHeader += "\"tgL1ch\";\"tgL2ch\";\"tgL3ch\";";
                if ((this.measure & (Measure.Voltage | Measure.Current)) == (Measure.Voltage | Measure.Current))
                    prnHeader += "\"SL1ch\";\"SL2ch\";\"SL3ch\";";
                if ((this.measure & Measure.Power) == Measure.Power)
                    prnHeader += "\"P3F\";";
                if ((this.measure & Measure.ReactivePower) == Measure.ReactivePower)
                    prnHeader += "\"Q3F\";";
                if ((this.measure & Measure.Energy) == Measure.Energy)
                    prnHeader += "\"E3F\";";
            }

            // Every appended name ends with a semicolon, so only the final separator is removed.
            // An interval that is neither Seconds nor Minutes leaves just the three base columns.
            return prnHeader.TrimEnd(';');
        }

        /// <summary>
        /// Konwertuje konfiguraje do formatu R2X
        /// </summary>
        /// <returns>Tablica bajtów reprezentujących konfiguracje w formacie R2X</returns>
        public byte[] ConvertToR2X()
        {
            // The exact inverse of Configuration(byte[]). Bytes the constructor does not read are
            // kept from the stored array, zero where there is none.
            byte[] result = new byte[123];
            // Only the byte constructor sets the stored block, so an object from the parameterless
            // constructor starts from all zeros. That constructor keeps the caller's array itself,
            // so later changes the caller makes to that array show up here.
            if (this.binaryRepresentation != null)
                Array.Copy(this.binaryRepresentation, result, Math.Min(this.binaryRepresentation.Length, result.Length));

            // The description fills bytes 0 to 59, padded with spaces.
            for (int i = 0; i < 60; i++)
                result[i] = (byte)(i < this.description.Length ? this.description[i] : ' ');

            // Bit 7 and the minutes, or the seconds with 0 for 250 ms.
            if (this.interval == Interval.Minutes)
                result[60] = (byte)(0x80 | (int)this.sampling.TotalMinutes);
            else
                result[60] = (byte)this.sampling.TotalSeconds;

            // The same interleaving the constructor reads: minimums, maximums, then the triggers.
            Configuration.SetSignMagnitude(result, 61, this.condition1.ValueMinimum);
            // Each threshold goes through SetSignMagnitude, which writes the low byte first and
            // then the high byte carrying the sign.
            Configuration.SetSignMagnitude(result, 63, this.condition2.ValueMinimum);
            Configuration.SetSignMagnitude(result, 65, this.condition1.ValueMaximum);
            Configuration.SetSignMagnitude(result, 67, this.condition2.ValueMaximum);
            // Type is written as its numeric enum value, taking up the whole byte.
            result[69] = (byte)this.condition1.Type;
            result[70] = (byte)this.condition2.Type;

            // The full enum value is written here, while the byte constructor reads back only the
            // low three bits.
            result[71] = (byte)this.currentTransformerTransmission;

            // When a time equals AutomaticMeasureOff, six 0xFF bytes are written. This matches the
            // any-byte-is-255 check in the byte constructor.
            Configuration.SetBcdDateTime(result, 72, this.start);
            Configuration.SetBcdDateTime(result, 78, this.stop);

            // Each resolution becomes bit 7 for inactive plus the low two bits of its level, the
            // same layout that Resolution(byte) decodes.
            result[84] = Configuration.GetResolutionByte(this.voltageResolution);
            result[85] = Configuration.GetResolutionByte(this.currentResolution);
            result[86] = Configuration.GetResolutionByte(this.powerResolution);
            result[87] = Configuration.GetResolutionByte(this.reactivePowerResolution);

            // The constructor's 0xFC and 0x03 masks separate this OR again only while the Measure
            // values stay in bits 2 to 7 and the MeasureType values in bits 0 and 1.
            result[88] = (byte)((int)this.measure | (int)this.measureType);
            // A new array is built on every call, so changing it does not affect this object or
            // its stored block.
            return result;
        }

        /// <summary>
        /// Zapisuje wartość progu w postaci znak-moduł: bit 7 starszego bajtu to znak
        /// </summary>
        private static void SetSignMagnitude(byte[] bytes, int index, short value)
        {
            // The cast to int lets Math.Abs accept short.MinValue, which Math.Abs(short) rejects
            // with OverflowException. For example, -300 has magnitude 300 = 0x12C and is stored as
            // 0x2C, then 0x01 | 0x80 = 0x81. Only 15 bits of magnitude fit.
            int magnitude = Math.Abs((int)value);
            bytes[index] = (byte)magnitude;
            bytes[index + 1] = (byte)(((magnitude >> 8) & 0x7F) | (value < 0 ? 0x80 : 0));
        }

        /// <summary>
        /// Zapisuje datę i czas w BCD: sekunda, minuta, godzina, dzień, miesiąc, rok; 0xFF gdy pomiar automatyczny jest wyłączony
        /// </summary>
        private static void SetBcdDateTime(byte[] bytes, int index, DateTime value)
        {
            // This is an exact DateTime equality test, so any other moment, even one second later,
            // is written as a real time.
            if (value == Configuration.AutomaticMeasureOff)
            {
                for (int i = 0; i < 6; i++)
                    bytes[index + i] = 0xFF;
                return;
            }
            bytes[index] = Bcd.FromDec(value.Second);
            bytes[index + 1] = Bcd.FromDec(value.Minute);
            bytes[index + 2] = Bcd.FromDec(value.Hour);
            bytes[index + 3] = Bcd.FromDec(value.Day);
            bytes[index + 4] = Bcd.FromDec(value.Month);
            // Only Year % 100 is stored, and the constructor adds 2000 back, so only years 2000 to
            // 2099 return unchanged.
            bytes[index + 5] = Bcd.FromDec(value.Year % 100);
        }

        /// <summary>
        /// Bajt rodzielczości: bit 7 gdy wyłączona, poziom w dwóch najmłodszych bitach
        /// </summary>
        private static byte GetResolutionByte(Resolution resolution)
        {
            // For example, an active resolution with Value 2 gives 0x02, and an inactive one gives
            // 0x80 plus the low bits of Value. Values above 3 keep only their low two bits, so 5
            // is written as 1.
            return (byte)((resolution.Active ? 0 : 0x80) | (resolution.Value & 0x03));
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Returns the same bytes as ConvertToR2X, built from the current property values.
        /// </summary>
        public byte[] Get()
        {
            return this.ConvertToR2X();
        }

        #endregion Public Members

        #region ICloneable Members

        /// <summary>
        /// Builds the copy through the protected copy constructor, so the clone has its own byte
        /// block and resolutions, and conditions from Condition.Clone.
        /// </summary>
        public object Clone()
        {
            return new Configuration(this);
        }

        #endregion
    }
}
