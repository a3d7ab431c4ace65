/*
 * Drives As5600Reader against the FTDI class's static SensorRegisters array and SensorOnBus flag,
 * which each test sets before acting and inspects afterwards. A reader is connected to channel 0,
 * then read or written, and its decoded status, register bytes and connection state are checked.
 * As5600Configuration is also decoded from a bare word.
 */
using System;
using As5600Encoder;
using FTD2XX_NET;
using Xunit;

// The stand-in's register file and bus are static: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class As5600ReaderTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test: all
    /// registers are zero and the sensor answers, and no test sees another's writes or the off-bus
    /// flag.
    /// </summary>
    public As5600ReaderTests()
    {
        Array.Clear(FTDI.SensorRegisters);
        FTDI.SensorOnBus = true;
    }

    [Fact]
    public void Connect_then_UpdateStatus_reads_every_register()
    {
        var regs = FTDI.SensorRegisters;
        // The word 0xF456 is read whole, and the expected 0x456 shows that the reader keeps only
        // the low 12 bits.
        regs[0x0C] = 0xF4; regs[0x0D] = 0x56;   // RAW ANGLE, top nibble set
        regs[0x0E] = 0x04; regs[0x0F] = 0x00;   // ANGLE 1024
        regs[0x0B] = 0x20;                      // STATUS: MD
        regs[0x1A] = 0x80;                      // AGC
        regs[0x1B] = 0x07; regs[0x1C] = 0xD0;   // MAGNITUDE 2000

        var reader = new As5600Reader();
        Assert.Equal(1, As5600Reader.NumChannels);
        Assert.True(reader.Connect(0));
        Assert.True(reader.IsConnected);

        reader.UpdateStatus();
        var s = reader.LastStatus;
        // 1024 of 4096 steps times 360 degrees gives 90.0.
        Assert.Equal(90.0, s.Angle);
        Assert.Equal(0x456, s.RawAngle);
        Assert.Equal(0x80, s.AGC);
        Assert.Equal(2000, s.Magnitude);
        Assert.True(s.MagnetDetected);
        Assert.Equal("Magnet OK. ", s.Message);
        Assert.Equal(s.Message, reader.Status);
    }

    [Fact]
    public void Written_registers_read_back()
    {
        var reader = new As5600Reader();
        Assert.True(reader.Connect(0));

        reader.WriteRegister8(0x00, 0x02);
        reader.WriteRegister16(0x01, 0x0ABC);

        Assert.Equal(0x02, reader.ReadRegister8(0x00));
        Assert.Equal(0x0ABC, reader.ReadRegister16(0x01));
        // The 16-bit write lands high byte first: 0x0A at the given address and 0xBC at the next.
        Assert.Equal(0x0A, FTDI.SensorRegisters[0x01]);
        Assert.Equal(0xBC, FTDI.SensorRegisters[0x02]);

        reader.Dispose();
        Assert.False(reader.IsConnected);
        // After Dispose the reader is no longer connected, and register reads throw instead of
        // returning a value.
        Assert.Throws<Exception>(() => reader.ReadRegister8(0x00));
    }

    [Fact]
    public void Configuration_decodes_a_CONF_word()
    {
        // The expected codes below fix how this word splits into fields, so change them together
        // with the decoding.
        var cfg = new As5600Configuration(0x2203);

        Assert.Equal(0, cfg.PwmfCode);
        Assert.Equal(2, cfg.OutsCode);
        Assert.Equal(0, cfg.HystCode);
        Assert.Equal(2, cfg.PMCode);
        Assert.Equal(0, cfg.WdCode);
        Assert.Equal(0, cfg.FthCode);
        Assert.Equal(3, cfg.SfCode);
        Assert.Equal("2×", cfg.SfText);
        Assert.Equal("10 LSB", new As5600Configuration(0x001C).FthText);
        Assert.StartsWith("0x2203  PWMF=115 Hz  OUTS=PWM output", cfg.ToString());
    }

    [Fact]
    public void Configuration_written_reads_back_as_the_whole_word()
    {
        var reader = new As5600Reader();
        Assert.True(reader.Connect(0));

        reader.WriteConfiguration(0x2203);

        Assert.Equal(0x2203, reader.ReadConfigurationRaw());
        Assert.Equal(2, reader.ReadConfiguration().OutsCode);
    }

    [Fact]
    public void Magnet_message_follows_its_precedence()
    {
        var reader = new As5600Reader();
        Assert.True(reader.Connect(0));

        // 0x38 adds bit 0x08 to the 0x10 and 0x20 bits of 0x30, and its case still expects the
        // too-strong message, so 0x08 outranks 0x10. 0x00 lacks the 0x20 bit, which gives the
        // no-magnet message.
        var cases = new (byte status, string message)[]
        {
            (0x38, "Magnet too strong (move magnet farther away)."),
            (0x30, "Magnet too weak (move magnet closer). "),
            (0x20, "Magnet OK. "),
            (0x00, "No magnet detected."),
        };
        foreach (var (status, message) in cases)
        {
            FTDI.SensorRegisters[0x0B] = status;
            reader.UpdateStatus();
            Assert.Equal(message, reader.LastStatus.Message);
        }
    }

    [Fact]
    public void Sensor_off_the_bus_fails_Connect_and_reads()
    {
        // With the bus flag off, Connect returns false and the reader stays unconnected, so a
        // later read throws.
        FTDI.SensorOnBus = false;
        var reader = new As5600Reader();

        Assert.False(reader.Connect(0));
        Assert.False(reader.IsConnected);
        Assert.Throws<Exception>(() => reader.ReadRegister8(0x0B));
    }

    [Fact]
    public void Connect_to_a_missing_channel_fails()
    {
        var reader = new As5600Reader();

        // NumChannels is 1, so only channel 0 exists. Channel 1 fails, and Status ends with the
        // not-connected text.
        Assert.False(reader.Connect(1));
        Assert.False(reader.IsConnected);
        Assert.EndsWith("Не подключено", reader.Status);
    }
}
