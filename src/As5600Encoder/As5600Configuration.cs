/*
 * Decodes a 16-bit configuration word into its bit fields for display. Each Code property shifts
 * RawValue right to the field's low bit and masks it to the field width, and the matching Text
 * property maps that code through a switch to a label; ToString joins every label into one line.
 * The word is stored once and never changes, so all properties read the same value, and bits 7..6
 * stay in RawValue but are not decoded.
 */
using System.Windows;
 
namespace As5600Encoder
{
    /// <summary>
    /// AS5600L configuration word (CONF register, 0x07..0x08 16-bit). 
    ///
    /// Bit layout (MSB..LSB):
    ///   PWMF[15:14] OUTS[13:12] HYST[11:10] PM[9:8]
    ///   (bits 7..6 reserved) WD[5] FTH[4:2] SF[1:0]
    /// </summary>
    public sealed class As5600Configuration
    {
        public ushort RawValue { get; }

        /// <summary>
        /// Any ushort is accepted unchanged; no bits are checked or cleared.
        /// </summary>
        public As5600Configuration(ushort raw) { RawValue = raw; }

        // bits 15:14 — PWM frequency
        public int PwmfCode => (RawValue >> 14) & 0x3;
        /// <summary>
        /// Example: raw 0x8000 gives (0x8000 &gt;&gt; 14) &amp; 0x3 = 2, shown as "460 Hz".
        /// </summary>
        public string PwmfText => PwmfCode switch
        {
            0 => "115 Hz",
            1 => "230 Hz",
            2 => "460 Hz",
            3 => "920 Hz",
            _ => "—",
        };

        // bits 13:12 — analog output range
        public int OutsCode => (RawValue >> 12) & 0x3;
        public string OutsText => OutsCode switch
        {
            0 => "Analog, full range (0–100% VDD)",
            1 => "Analog, reduced range (10–90% VDD)",
            2 => "PWM output",
            3 => "Reserved (I2C for AS5600L)",
            _ => "—",
        };

        // bits 11:10 — hysteresis
        public int HystCode => (RawValue >> 10) & 0x3;
        public string HystText => HystCode switch
        {
            0 => "Off",
            1 => "1 LSB",
            2 => "2 LSB",
            3 => "3 LSB",
            _ => "—",
        };

        // bits 9:8 — power mode
        public int PMCode => (RawValue >> 8) & 0x3;
        public string PMText => PMCode switch
        {
            0 => "NOM",
            1 => "LPM (Low Power Mode)",
            2 => "LPM2 (Low Power Mode 2)",
            3 => "LPM3 (Low Power Mode 3)",
            _ => "—",
        };

        // bit 5 — watchdog
        public int WdCode => (RawValue >> 5) & 0x1;
        public string WdText => WdCode switch
        {
            0 => "Off",
            1 => "On",
            _ => "—",
        };

        // bits 4:2 — slow-filter update threshold
        public int FthCode => (RawValue >> 2) & 0x7;
        /// <summary>
        /// Three-bit field: raw 0x000C gives (0x000C &gt;&gt; 2) &amp; 0x7 = 3, shown as "9 LSB".
        /// </summary>
        public string FthText => FthCode switch
        {
            0 => "Slow filter only",
            1 => "6 LSB",
            2 => "7 LSB",
            3 => "9 LSB",
            4 => "18 LSB",
            5 => "21 LSB",
            6 => "24 LSB",
            7 => "10 LSB",
            _ => "—",
        };

        // bits 1:0 — slow filter
        public int SfCode => RawValue & 0x3;
        public string SfText => SfCode switch
        {
            0 => "16×",
            1 => "8×",
            2 => "4×",
            3 => "2×",
            _ => "—",
        };

        /// <summary>
        /// Prints RawValue as four uppercase hex digits followed by each field label, e.g. 0x0000
        /// starts "0x0000  PWMF=115 Hz".
        /// </summary>
        public override string ToString()
            => $"0x{RawValue:X4}  PWMF={PwmfText}  OUTS={OutsText}  HYST={HystText} PM={PMText} WD={WdText}  FTH={FthText}  SF={SfText}";
    }
}
