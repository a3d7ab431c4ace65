using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace As5600Encoder
{
    // =========================================================================
    // AS5600 register map:
    //   0x07  CONF        Configuration register (2 bytes: 0x07 high, 0x08 low)
    //   0x0B  STATUS      Magnet status: bit5=MD magnet detected,
    //                        bit4=ML too weak, bit3=MH too strong
    //   0x1A  AGC         Automatic gain control (1 byte)
    //   0x1B  MAGNITUDE   12-bit CORDIC magnitude
    //
    // Angle conversion:
    //   ANGLE (12-bit)  ->  θ = 360 × X / 4096
    //
    // I2C addressing: fixed 7-bit address 0x36.
    //   Write byte = 0x36 << 1 = 0x6C,  Read byte = 0x36 << 1 | 1 = 0x6D.
    // =========================================================================

    public class As5600Reader : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Uses a shared instance, so devices can be counted before Connect. All FtdiI2cMaster
        /// instances share one static FTDI handle.
        /// </summary>
        public static int NumChannels => _i2cChan.GetNumberOfDevices();
        private static readonly FtdiI2cMaster _i2cChan = new FtdiI2cMaster();

        /// <summary>
        /// Null until Connect and again after Disconnect. The register methods use it unchecked, so
        /// call them only while connected.
        /// </summary>
        private FtdiI2cMaster _i2c;

        public event PropertyChangedEventHandler PropertyChanged;

        private string _Status;

        public string Status
        {
            get { return _Status; }
            // PropertyChanged is raised only when the text actually changes.
            private set { if (_Status != value) { _Status = value; OnPropertyChanged(); } }
        }

        private As5600Status _LastStatus;

        public As5600Status LastStatus
        {
            get { return _LastStatus; }
            // Notifies on every assignment, because each update stores a new As5600Status even
            // when the readings repeat.
            private set { _LastStatus = value; OnPropertyChanged(); }
        }

        private bool _IsConnected;

        public bool IsConnected
        {
            get => _IsConnected;
            private set { if (_IsConnected != value) { _IsConnected = value; OnPropertyChanged(); } }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Shifted left one bit on the wire: 0x6C to write, 0x6D to read.
        /// </summary>
        private const byte AS5600_ADDR = 0x36;           // 7-bit I2C address (0x6C>>1 = 0x36)
        private const byte REG_STATUS = 0x0B;            // MD:bit5, ML:bit4, MH:bit3
        private const byte REG_RAW_ANGLE_HI = 0x0C;     // 0x0C followed by low byte at 0x0D
        private const byte REG_ANGLE_HI = 0x0E;     // 0x0E followed by low byte at 0x0F
        private const byte REG_AGC = 0x1A;     // automatic gain (1 byte)
        private const byte REG_MAGNITUDE = 0x1B;     // 0x1B followed by low byte at 0x1C
        private const byte REG_CONF_HI = 0x07;     // AS5600L configuration high byte (0x08 low)

        // =====================================================================
        // Connection management ================================================
        // =====================================================================

        public As5600Reader() { }

        public void Dispose()
        {
            // Closes the shared static FTDI handle, which every FtdiI2cMaster instance uses.
            _i2c?.Close();
            IsConnected = false;
        }

        public bool Connect(int channelIndex, int clk = 400000) // 400 kHz by default
        {
            try
            {
                _i2c = new FtdiI2cMaster();
                if (!_i2c.Open((uint)channelIndex, (uint)clk))
                    throw new Exception($"FTDI channel {channelIndex} could not be opened.");
                // The sensor is read before IsConnected is set. A device that does not ACK throws
                // here, and the catch closes the channel and leaves the reader disconnected.
                UpdateStatus();
                IsConnected = true;
                Status = $"{DateTime.Now:t} Подключено к каналу {channelIndex}";
                return true;
            }
            catch (Exception)
            {
                _i2c?.Close();
                IsConnected = false;
                Status = $"{DateTime.Now:t} Не подключено";
                return false;
            }
        }

        public void Disconnect()
        {
            _i2c?.Close();
            _i2c = null;
            IsConnected = false;
            Status = $"{DateTime.Now:t} Отключено";
        }

            // =====================================================================
            // AS5600 I2C Register Access ==========================================
            // =====================================================================
        public byte ReadRegister8(byte registerAddress)
        {
            // The register pointer is written first, and a repeated START then switches to reading
            // without releasing the bus. A missing ACK throws before SendStop, so no STOP is sent.
            _i2c.SendStart();
            if (!_i2c.WriteByte(AS5600_ADDR << 1))
                throw new Exception("AS5600 did not ACK slave address (Write). Check wiring/pull-ups.");
            if (!_i2c.WriteByte(registerAddress))
                throw new Exception("AS5600 did not ACK register address.");

            _i2c.SendStart(); // repeated start
            if (!_i2c.WriteByte((AS5600_ADDR << 1) | 0x01))
                throw new Exception("AS5600 did not ACK slave address (Read).");

            // A NACK on the only byte tells the sensor to stop sending before the STOP.
            byte data = _i2c.ReadByte(false);
            _i2c.SendStop();
            return data;
        }

        public ushort ReadRegister16(byte startRegisterAddress)
        {
            _i2c.SendStart();
            if (!_i2c.WriteByte(AS5600_ADDR << 1))
                throw new Exception("AS5600 did not ACK slave address (Write).");
            if (!_i2c.WriteByte(startRegisterAddress))
                throw new Exception("AS5600 did not ACK register address.");

            _i2c.SendStart(); // repeated start
            if (!_i2c.WriteByte((AS5600_ADDR << 1) | 0x01))
                throw new Exception("AS5600 did not ACK slave address (Read).");

            // The first byte is ACKed so the sensor goes on with the next register. The second is
            // NACKed to end the read.
            byte high = _i2c.ReadByte(true);
            byte low = _i2c.ReadByte(false);
            _i2c.SendStop();

            // Only the low nibble of the first byte is kept, so results run 0..4095. Example:
            // 0x0A, 0x3C gives 0x0A3C = 2620.
            return (ushort)(((high & 0x0F) << 8) | low);
        }

        public void WriteRegister8(byte registerAddress, byte value)
        {
            _i2c.SendStart();
            if (!_i2c.WriteByte(AS5600_ADDR << 1))
                throw new Exception("AS5600 did not ACK slave address (Write). Check wiring/pull-ups.");
            if (!_i2c.WriteByte(registerAddress))
                throw new Exception("AS5600 did not ACK register address.");
            if (!_i2c.WriteByte(value))
                throw new Exception("AS5600 did not ACK data byte.");
            _i2c.SendStop();
        }

        /// <summary>
        /// Sends the high byte to the start register and the low byte to the next one, in one
        /// transaction. Example: 0x2203 is sent as 0x22 and then 0x03.
        /// </summary>
        public void WriteRegister16(byte startRegisterAddress, ushort value)
        {
            byte high = (byte)((value >> 8) & 0xFF);
            byte low = (byte)(value & 0xFF);

            _i2c.SendStart();
            if (!_i2c.WriteByte(AS5600_ADDR << 1))
                throw new Exception("AS5600 did not ACK slave address (Write). Check wiring/pull-ups.");
            if (!_i2c.WriteByte(startRegisterAddress))
                throw new Exception("AS5600 did not ACK register address.");
            if (!_i2c.WriteByte(high))
                throw new Exception("AS5600 did not ACK high data byte.");
            if (!_i2c.WriteByte(low))
                throw new Exception("AS5600 did not ACK low data byte.");
            _i2c.SendStop();
        }

        // =====================================================================
        // High-level register readers ==========================================
        // =====================================================================

        public void UpdateStatus()
        {
            // This text stays if any read below throws. Otherwise the magnet message replaces it
            // at the end.
            Status = $"{DateTime.Now} Чтение...";
            var status = new As5600Status();

            // Each register is read in its own START/STOP transaction, so the values come from
            // slightly different moments.
            status.RawAngle = ReadRegister16(REG_RAW_ANGLE_HI);          // 0x0C..0x0D  12-bit raw angle
            var angle = ReadRegister16(REG_ANGLE_HI);          // 0x0E..0x0F  12-bit angle ("ANGLE")
            // Example: 1024 gives 90.0°, and 4095 gives 359.912°.
            status.Angle = angle * 360.0 / 4096.0;     // 0..359.912 °

            byte statusByte = ReadRegister8(REG_STATUS);         // 0x0B
            status.MagnetDetected = (statusByte & 0x20) != 0;  // MD  bit5 1=magnet detected
            status.MagnetTooWeak = (statusByte & 0x10) != 0;  // ML  bit4 1=magnet too weak
            status.MagnetTooStrong = (statusByte & 0x08) != 0;  // MH  bit3 1=magnet too strong

            status.AGC = ReadRegister8(REG_AGC);            // 0x1A
            status.Magnitude = ReadRegister16(REG_MAGNITUDE);      // 0x1B..0x1C  CORDIC magnitude

            // Too strong takes precedence over too weak, and both take precedence over detected.
            // So MD set together with ML reports a weak magnet.
            if (status.MagnetTooStrong)
                status.Message = "Magnet too strong (move magnet farther away).";
            else if (status.MagnetTooWeak)
                status.Message = "Magnet too weak (move magnet closer). ";
            else
                if (status.MagnetDetected)
                status.Message = "Magnet OK. ";
            else
                status.Message = "No magnet detected.";

            Status = status.Message;
            LastStatus = status;
        }

        /// <summary>
        /// Both CONF bytes are written in one transaction starting at 0x07.
        /// </summary>
        public void WriteConfiguration(ushort cfg)
            => WriteRegister16(REG_CONF_HI, cfg);

        public As5600Configuration ReadConfiguration()
            => new(ReadConfigurationRaw());

        public ushort ReadConfigurationRaw()
            => (ushort)((ReadRegister8(REG_CONF_HI) << 8) | ReadRegister8(REG_CONF_HI + 1));
    }

    // =========================================================================
    // Data holder
    // =========================================================================
    public class As5600Status
    {
        /// <summary>
        /// Stamped when the object is created, that is, at the start of UpdateStatus and before any
        /// register read.
        /// </summary>
        public As5600Status() { Timestamp = DateTime.Now; }

        public DateTime Timestamp { get; }
        public int RawAngle { get; set; }
        public double Angle { get; set; }
        public int AGC { get; set; }
        public int Magnitude { get; set; }
        public bool MagnetDetected { get; set; }
        public bool MagnetTooWeak { get; set; }
        public bool MagnetTooStrong { get; set; }
        public string Message { get; set; }
    }

    public class ConfigOption
    {
        public int Code { get; }
        public string Description { get; }
        public ConfigOption(int code, string description) { Code = code; Description = description; }
        /// <summary>
        /// Example: code 2 with "PWM output" prints "[2] PWM output".
        /// </summary>
        public override string ToString() => $"[{Code}] {Description}";
    }

    // =========================================================================
    // Low-level D2XX-based I2C master using FTD2XX_NET FTDI class
    // =========================================================================
    
    public sealed class FtdiI2cMaster
    {
        // MPSSE opcodes
        private const byte MSB_FALLING_EDGE_CLOCK_BYTE_OUT = 0x11; // clock bytes out on TCK falling edge
        private const byte MSB_RISING_EDGE_CLOCK_BIT_IN = 0x22; // clock bits in from TDO on rising edge
        private const byte MSB_RISING_EDGE_CLOCK_BYTE_IN = 0x20; // clock bytes in from TDO on rising edge
        private const byte MSB_FALLING_EDGE_CLOCK_BIT_OUT = 0x13; // clock bits out on TCK falling edge
        /// <summary>
        /// Three-byte command: opcode, pin values, pin directions (1 = output). Bit 0 is SCL, bit 1
        /// drives SDA, bit 2 is input.
        /// </summary>
        private const byte SET_DATA_BITS_LOW_BYTE = 0x80; // set ADBUS0..7 value/direction
        private const byte SEND_IMMEDIATE = 0x87; // flush buffer back to PC

        // The MPSSE writes SCL/SDA values and directions atomically via 0x80.

        private const byte PIN_SCL = 1 << 0; // DBUS0 output
        private const byte PIN_SDA_OUT = 1 << 1; // DBUS1 output
        /// <summary>
        /// Byte and bit reads sample DBUS2, so SDA has to reach both DBUS1 and DBUS2.
        /// </summary>
        private const byte PIN_SDA_IN = 1 << 2; // DBUS2 input (readback)
        /// <summary>
        /// Static, so every FtdiI2cMaster instance opens, writes, reads and closes the same device
        /// object.
        /// </summary>
        private readonly static FTD2XX_NET.FTDI _ftdi = new FTD2XX_NET.FTDI();

        /// <summary>
        /// The status is ignored; the count stays 0 if the call fails.
        /// </summary>
        public int GetNumberOfDevices() { uint numChannels = 0; _ftdi.GetNumberOfDevices (ref numChannels); return (int)numChannels; }

        /// <summary>  - Open device at given index, then configure MPSSE GPIO directions/clock/port reset  </summary>
         
        public bool Open(uint deviceIndex = 0, uint clockSpeedHz = 100000) //  100 kHz by default
        {
            var status = _ftdi.OpenByIndex(deviceIndex);
            // Returns false instead of throwing when the device cannot be opened.
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return false;

            // Clean-up then MPSSE mode (0x02)
            _ftdi.ResetDevice();
            _ftdi.Purge(FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_RX | FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_TX);
            // Reads and writes give up after 1000 ms each.
            _ftdi.SetTimeouts(1000, 1000);
            _ftdi.SetLatency(2); // 2 ms
            // Bit mode is reset before entering MPSSE, and the pauses give each mode change time
            // before the next command.
            _ftdi.SetBitMode(0x00, 0x00); // reset bit mode
            Thread.Sleep(20);
            _ftdi.SetBitMode(0x00, 0x02); // enter MPSSE mode
            Thread.Sleep(20);

            // Clock divisor: TCK = 60 MHz / ((1 + divisor) * 2)
            uint clockDivider = 60_000_000u / (clockSpeedHz * 2u) - 1u;
            // Divider = 60 MHz / (2 × clockSpeedHz) − 1. For 400000 it is 74, giving 60 MHz / (75
            // × 2) = 400 kHz. For 100000 it is 299. clockSpeedHz must be nonzero and at most 30
            // MHz, or the unsigned divider is not valid.
            var initCmds = new byte[]{
        0x8A,                                         // disable clk/5 -> use 60 MHz base
        0x97,                                         // disable adaptive clocking
        0x8C,                                         // enable 3-phase data clocking
        0x86,                                         // set TCK divisor low/high
        (byte)(clockDivider        & 0xFF),
        (byte)((clockDivider >> 8) & 0xFF),
        0x85,                                         // loop-back off
    };
            WriteBytes(initCmds);

            // Both lines idle high as outputs before the first START.
            SetIdleState();   // SCL/SDA high, output
            return true;
        }

        public void Close() => _ftdi.Close();

        private void SetIdleState()
        {
            // both lines high, both outputs
            WriteBytes(new byte[] { SET_DATA_BITS_LOW_BYTE, 0x03, 0x03 }); // SCL=1, SDA_out=1, dir bytes
        }

        // =====================================================================
        // Send I2C START condition: SDA falls while SCL is high.
        // Each phase is held by repeating the same 0x80 command STRETCH times.
        public void SendStart()
        {
            // Repeating the same pin state holds each phase longer, giving the bus setup and hold
            // time around the SDA edge.
            const int STRETCH = 4;   // repeat count for each phase
            var b = new List<byte>();
            for (int i = 0; i < STRETCH; i++)
                b.AddRange(new byte[] { SET_DATA_BITS_LOW_BYTE, 0x03, 0x03 }); // SCL=1, SDA_out=1, dirs (idle)
            for (int i = 0; i < STRETCH; i++)
                b.AddRange(new byte[] { SET_DATA_BITS_LOW_BYTE, 0x01, 0x03 }); // SCL=1, SDA_out=0  → START
            // Ends with SCL low so the following byte clocking starts from a low clock.
            b.AddRange(new byte[] { SET_DATA_BITS_LOW_BYTE, 0x00, 0x03 });                                 // SCL=0, SDA_out=0
            WriteBytes(b.ToArray());
        }

        // =====================================================================
        /// <summary>  - Send I2C STOP condition: SDA rises while SCL is high  </summary>
        public void SendStop()
        {
            const int STRETCH = 4;
            var b = new List<byte>();
            // SDA goes low while SCL is still low, so raising SCL next cannot produce a START.
            for (int i = 0; i < STRETCH; i++)
                b.AddRange(new byte[] { SET_DATA_BITS_LOW_BYTE, 0x00, 0x03 }); // SCL=0, SDA_out=0
            for (int i = 0; i < STRETCH; i++)
                b.AddRange(new byte[] { SET_DATA_BITS_LOW_BYTE, 0x01, 0x03 }); // SCL=1, SDA_out→0
            for (int i = 0; i < STRETCH; i++)
                b.AddRange(new byte[] { SET_DATA_BITS_LOW_BYTE, 0x03, 0x03 }); // SCL=1, SDA_out→1 = STOP
            WriteBytes(b.ToArray());
        }


        // =====================================================================
        /// <summary> - Clock out one data byte MSB-first, then sample the slave's ACK bit </summary>
        /// <returns> `true` = slave ACKed (SDA low); `false` = NACK  </returns>
        public bool WriteByte(byte data) 
        {
            // The byte is clocked out with SCL left low. Direction 0x01 then releases SDA so the
            // slave can drive ACK during the ninth clock. SEND_IMMEDIATE returns the bit without
            // waiting for the 2 ms latency timer.
            var buf = new List<byte>
            {
            MSB_FALLING_EDGE_CLOCK_BYTE_OUT, 0x00, 0x00, data,   // clock out one byte (length 0 = 1 byte)
            SET_DATA_BITS_LOW_BYTE, 0x00, 0x01,                 // release SDA (input), SCL low
            MSB_RISING_EDGE_CLOCK_BIT_IN, 0x00,                 // clock in one bit = ACK
            SEND_IMMEDIATE                                      // flush buffer back to PC
            };
            WriteBytes(buf.ToArray());
            // Blocks until the reply byte arrives, and throws once the 1000 ms read timeout passes.
            var reply = ReadBytes(1);

            // Restore SDA_out / dir to idle 
            WriteBytes(new byte[] { SET_DATA_BITS_LOW_BYTE, 0x00, 0x03 });
            // The single sampled bit lands in bit 0 of the reply byte.
            return (reply[0] & 0x01) == 0;           // LSB value of ACK bit: 0 means the slave ACKed
        }


        /// <summary> - Clock in one data byte MSB-first from the slave, then send ACK or NACK </summary>
        /// <returns> byte received </returns>
        
        public byte ReadByte(bool sendAck)
        {
            // A bit output sends bit 7 of the byte, so 0x00 pulls SDA low for ACK and 0x80 leaves
            // it high for NACK.
            byte ackBit = sendAck ? (byte)0x00 : (byte)0x80; // ACK drives SDA low
            // SDA is released before clocking in so the slave can drive the data. It is taken back
            // as an output only for the ACK/NACK bit.
            var buf = new List<byte>
            {
            SET_DATA_BITS_LOW_BYTE, 0x00, 0x01,                 // release SDA (input), SCL low
            MSB_RISING_EDGE_CLOCK_BYTE_IN, 0x00, 0x00,          // clock in one byte (length 0 = 1 byte)
            SET_DATA_BITS_LOW_BYTE, 0x00, 0x03,                 // SDA back to output
            MSB_FALLING_EDGE_CLOCK_BIT_OUT, 0x00, ackBit,       // send the ACK/NACK bit
            SEND_IMMEDIATE                                      // flush buffer back to PC
            };

            WriteBytes(buf.ToArray());

            return ReadBytes(1)[0];
        }


        private void WriteBytes(byte[] buffer)
        {
            uint written = 0;
            _ftdi.Write(buffer, buffer.Length, ref written);
        }

        private byte[] ReadBytes(uint count)
        {
            var buf = new byte[count];
            uint actuallyRead = 0;
            if (_ftdi.Read(buf, count, ref actuallyRead) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK || actuallyRead != count)
                throw new Exception("FTDI read failed or timed out.");
            return buf;
        }

    }
}
