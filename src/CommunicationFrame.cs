using System;

namespace Rem
{
    /// <summary>
    /// Klasa obsługuje ramki komunikacyjne
    /// </summary>
    class CommunicationFrame
    {
        /// <summary>
        /// Nagłówek informujący urządzenie o przyszłej komunikacji dwukierunkowej
        /// </summary>
        private byte startOfHeader = 27;

        /// <summary>
        /// Komenda ramki komunikacyjnej
        /// </summary>
        private byte command = 0;

        /// <summary>
        /// Wiadomość ramki komunikacyjnej
        /// </summary>
        private byte[] message = null;

        /// <summary>
        /// Suma kontrolna (XOR) ramki komunikacyjnej
        /// </summary>
        private byte crc = 0;

        /// <summary>
        /// Tworzy obiekt
        /// </summary>
        public CommunicationFrame()
        {
            // Frame layout: header, command, message length as two big-endian bytes, the message,
            // then the XOR checksum. That makes 5 bytes plus the message.
            this.startOfHeader = 27;
            this.command = 0;
            this.message = null;
            // With no message the checksum is the header XOR the command. For example, 27 ^ 0
            // gives 27.
            this.crc = this.CalculateCrc();
        }

        /// <summary>
        /// Tworzy obiekt
        /// </summary>
        /// <param name="startOfHeader">nagłówek informujący urządzenie o przyszłej komunikacji dwukierunkowej</param>
        public CommunicationFrame(byte startOfHeader)
        {
            this.startOfHeader = startOfHeader;
            this.command = 0;
            this.message = null;
            this.crc = this.CalculateCrc();
        }

        /// <summary>
        /// Tworzy obiekt
        /// </summary>
        /// <param name="command">komenda ramki komunikacyjnej</param>
        /// <param name="message">wiadomość ramki komunikacyjnej</param>
        public CommunicationFrame(byte command, byte[] message)
        {
            this.startOfHeader = 27;
            this.command = command;
            this.message = message;
            this.crc = this.CalculateCrc();
        }

        /// <summary>
        /// Tworzy obiekt
        /// </summary>
        /// <param name="startOfHeader">nagłówek informujący urządzenie o przyszłej komunikacji dwukierunkowej</param>
        /// <param name="command">komenda ramki komunikacyjnej</param>
        /// <param name="message">wiadomość ramki komunikacyjnej</param>
        public CommunicationFrame(byte startOfHeader, byte command, byte[] message)
        {
            this.startOfHeader = startOfHeader;
            this.command = command;
            this.message = message;
            this.crc = this.CalculateCrc();
        }

        /// <summary>
        /// Tworzy obiekt zdolny obługiwać ramkę komunikacyjną
        /// </summary>
        public CommunicationFrame(byte[] frame)
        {
            if (frame != null)
            {
                if (frame.Length >= 5)
                {
                    // The length is big-endian. For example, bytes 0x01 and 0x02 give 258, so the
                    // frame must be 263 bytes.
                    int messageLength = (frame[2] << 8) + frame[3];
                    if (frame.Length - 5 == messageLength)
                    {
                        this.startOfHeader = frame[0];
                        this.command = frame[1];
                        // An empty message is stored as null, so Message and Frame treat it the
                        // same as a frame built with no message.
                        if (messageLength != 0)
                        {
                            this.message = new byte[messageLength];
                            for (int i = 0; i < this.message.Length; i++)
                                this.message[i] = frame[4 + i];
                        }
                        else
                            this.message = null;
                        // The received checksum is kept as is and is only compared against a fresh
                        // calculation in IsCrcOk.
                        this.crc = frame[frame.Length - 1];
                    }
                    else
                    {
                        // Ten wyjątek dotyczy ramki End Of Packet, której rozmiar wynosi 5
                        // niezależnie od długości wiadomości zapisanej w ramce
                        if (frame[1] == 0xE && frame.Length == 5)
                        {
                            this.startOfHeader = frame[0];
                            this.command = frame[1];
                            this.message = null;
                            this.crc = frame[frame.Length - 1];
                        }
                        else   
                            throw new ArgumentNullException("frame", "Ramka ma niewłaściwy rozmiar");
                    }
                }
                else
                    throw new ArgumentNullException("frame", "Ramka ma za mały rozmiar");
            }
            else
                throw new ArgumentNullException();
        }

        /// <summary>
        /// Pobiera informację o poprawności CRC
        /// </summary>
        public bool IsCrcOk
        {
            get
            {
                // The stored checksum is set only in constructors. After the Command,
                // StartOfHeader or Message setters are used, this compares against the old value.
                return (this.crc == this.CalculateCrc());
            }
        }

        /// <summary>
        /// Pobiera ramkę wiadomości
        /// </summary>
        public byte[] Frame
        {
            get
            {
                // The byte array is rebuilt on every read. A 3-byte message gives 8 bytes, with
                // length bytes 0x00 0x03.
                byte[] frame = new byte[(this.message == null ? 5 : this.message.Length + 5)];
                frame[0] = this.startOfHeader;
                frame[1] = this.command;
                frame[2] = (byte)(this.message == null ? 0 : this.message.Length >> 8);
                frame[3] = (byte)(this.message == null ? 0 : this.message.Length);
                if (this.message != null)
                {
                    for (int i = 0; i < this.message.Length; i++)
                        frame[i + 4] = this.message[i];
                }
                // The checksum is recalculated here rather than taken from the stored field, so a
                // received frame with a bad checksum is written out with a corrected one.
                frame[frame.Length - 1] = this.CalculateCrc();
                return frame;
            }
        }
        
        /// <summary>
        /// Pobiera lub ustawia nagłówek informujący urządzenie o przyszłej komunikacji dwukierunkowej
        /// </summary>
        public byte StartOfHeader
        {
            get
            {
                return this.startOfHeader;
            }
            set
            {
                this.startOfHeader = value;
            }
        }

        /// <summary>
        /// Pobiera lub ustawia komendę ramki komunikacyjnej
        /// </summary>
        public byte Command
        {
            get
            {
                return this.command;
            }
            set
            {
                this.command = value;
            }
        }

        /// <summary>
        /// Pobiera rozmiar ramki wiadomości
        /// </summary>
        public int Size
        {
            get
            {
                if (this.message != null)
                    return (this.message.Length + 5);
                return 5;
            }
        }

        /// <summary>
        /// Pobiera lub ustawia wiadomość ramki komunikacyjnej
        /// </summary>
        public byte[] Message
        {
            get
            {
                return this.message;
            }
            set
            {
                // The crc field is not updated here, so IsCrcOk reflects the old message until the
                // frame is rebuilt.
                this.message = value;
            }
        }

        /// <summary>
        /// Metoda prywatna - służy do kalkulacji CRC
        /// </summary>
        /// <returns>zwraca wartośc CRC dla aktualnej wiadomości</returns>
        private byte CalculateCrc()
        {
            // The checksum XORs every byte before it, including both length bytes. A null message
            // and an empty one give the same result, because their length bytes are zero.
            byte crc = this.startOfHeader;
            crc ^= this.command;
            if (this.message != null)
            {
                crc ^= (byte)(this.message.Length >> 8);
                crc ^= (byte)this.message.Length;
                foreach (byte b in message)
                    crc ^= b;
            }
            return crc;
        }
    }
}
