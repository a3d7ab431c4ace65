// Stand-in for FTDI's FTD2XX_NET wrapper, its D2XX driver, the USB chip in MPSSE mode and an
// AS5600 sensor on its I2C bus. Written from the calls FtdiI2cMaster makes; it is not FTDI's code.
// One device (index 0). Write decodes the MPSSE commands, drives the sensor's I2C state from the
// SCL/SDA levels and queues the answer bytes that Read hands back.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED }

        public static class FT_PURGE
        {
            public const uint FT_PURGE_RX = 1;
            public const uint FT_PURGE_TX = 2;
        }

        /// <summary>The sensor's register file, all zero at start; a test sets it.</summary>
        public static readonly byte[] SensorRegisters = new byte[256];

        /// <summary>False takes the sensor off the bus: it ACKs nothing.</summary>
        public static bool SensorOnBus = true;

        private const byte SENSOR_ADDRESS = 0x36;

        private enum SensorState { Idle, Address, Pointer, Writing, Reading }

        private static SensorState _state = SensorState.Idle;
        private static byte _pointer;

        private bool _open, _lastAck;
        private bool _scl = true, _sda = true;
        private readonly Queue<byte> _answers = new Queue<byte>();

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            _open = index == 0;
            _answers.Clear();
            return _open ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            if (!_open) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            _open = false;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ResetDevice() => Status();

        public FT_STATUS Purge(uint purgemask)
        {
            if (_open && (purgemask & FT_PURGE.FT_PURGE_RX) != 0) _answers.Clear();
            return Status();
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) => Status();

        public FT_STATUS SetLatency(byte latency) => Status();

        public FT_STATUS SetBitMode(byte mask, byte bitMode) => Status();

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (!_open) return FT_STATUS.FT_DEVICE_NOT_OPENED;

            int i = 0;
            while (i < numBytesToWrite)
            {
                byte op = dataBuffer[i++];
                switch (op)
                {
                    case 0x80: // pin values, pin directions; a released SDA is pulled high
                        byte value = dataBuffer[i++], direction = dataBuffer[i++];
                        SetLines((value & 0x01) != 0, (direction & 0x02) == 0 || (value & 0x02) != 0);
                        break;
                    case 0x11: // bytes out: length low, length high, data
                        int outCount = (dataBuffer[i] | dataBuffer[i + 1] << 8) + 1;
                        i += 2;
                        for (int n = 0; n < outCount; n++) _lastAck = ByteToSensor(dataBuffer[i++]);
                        break;
                    case 0x22: // bits in: length; the ACK bit lands in bit 0
                        i++;
                        _answers.Enqueue(_lastAck ? (byte)0x00 : (byte)0x01);
                        break;
                    case 0x20: // bytes in: length low, length high
                        int inCount = (dataBuffer[i] | dataBuffer[i + 1] << 8) + 1;
                        i += 2;
                        for (int n = 0; n < inCount; n++)
                            _answers.Enqueue(_state == SensorState.Reading ? SensorRegisters[_pointer++] : (byte)0xFF);
                        break;
                    case 0x13: // bits out: length, data; a NACK (bit 7 high) ends the sensor's read
                        i++;
                        if ((dataBuffer[i++] & 0x80) != 0 && _state == SensorState.Reading) _state = SensorState.Idle;
                        break;
                    case 0x86: // clock divisor low, high
                        i += 2;
                        break;
                    case 0x87: case 0x8A: case 0x97: case 0x8C: case 0x85:
                        break;
                    default:
                        throw new NotSupportedException($"MPSSE opcode 0x{op:X2} is not handled by this stand-in.");
                }
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (!_open) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            while (numBytesRead < numBytesToRead && _answers.Count > 0)
                dataBuffer[numBytesRead++] = _answers.Dequeue();
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS Status() => _open ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;

        private void SetLines(bool scl, bool sda)
        {
            if (_scl && scl && _sda && !sda) _state = SensorState.Address; // START
            if (_scl && scl && !_sda && sda) _state = SensorState.Idle;    // STOP
            _scl = scl;
            _sda = sda;
        }

        /// <summary>Returns true when the sensor ACKs the byte.</summary>
        private static bool ByteToSensor(byte data)
        {
            switch (_state)
            {
                case SensorState.Address when SensorOnBus && data >> 1 == SENSOR_ADDRESS:
                    _state = (data & 0x01) != 0 ? SensorState.Reading : SensorState.Pointer;
                    return true;
                case SensorState.Pointer:
                    _pointer = data;
                    _state = SensorState.Writing;
                    return true;
                case SensorState.Writing:
                    SensorRegisters[_pointer++] = data;
                    return true;
                default:
                    _state = SensorState.Idle;
                    return false;
            }
        }
    }
}
