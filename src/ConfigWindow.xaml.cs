/*
 * Shows the sensor's configuration word as seven drop-down lists, lets the user change them,
 * writes the rebuilt word back and reads it again to check it. The constructor fills the lists
 * first and then reads the device, because selecting an item depends on the lists already holding
 * their options. ReadFromDevice splits the raw word into bit fields and selects the matching
 * options. BuildValue packs the selected options back into the same bit positions. All device
 * access goes through the As5600Reader passed in by the caller, which this window uses but never
 * disconnects.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using As5600Encoder;

/// <summary>
/// Окно чтения и записи регистра конфигурации AS5600 (CONF).
/// </summary>
public partial class ConfigWindow : Window
{
    private readonly As5600Reader Reader;

    public ConfigWindow(As5600Reader reader)
    {
        InitializeComponent();
        // A null reader throws here, before any list is filled or any read is tried, so the window
        // is never shown.
        Reader = reader ?? throw new ArgumentNullException(nameof(reader));

        InitComboBoxes();
        ReadFromDevice();
    }

    // ----------------------- Инициализация выпадающих списков -----------
    private void InitComboBoxes()
    {
        // Each option's code is the value of its bit field, not its position in the list;
        // SelectByCode and GetSelectedCode match on that code.
        CmbPwmf.ItemsSource = new List<ConfigOption>
        {
            new ConfigOption(0, "115 Hz"),
            new ConfigOption(1, "230 Hz"),
            new ConfigOption(2, "460 Hz"),
            new ConfigOption(3, "920 Hz")
        };

        // Only codes 0 to 2 are listed, so a device value of 3 in this field leaves the list with
        // no selection.
        CmbOuts.ItemsSource = new List<ConfigOption>
        {
            new ConfigOption(0, "Analog output, full range (0–100% VDD)"),
            new ConfigOption(1, "Analog output, reduced range (10–90% VDD)"),
            new ConfigOption(2, "Digital PWM output")
        };

        CmbHyst.ItemsSource = new List<ConfigOption>
        {
            new ConfigOption(0, "Off"),
            new ConfigOption(1, "1 LSB"),
            new ConfigOption(2, "2 LSBs"),
            new ConfigOption(3, "3 LSBs")
        };

        CmbPm.ItemsSource = new List<ConfigOption>
        {
            new ConfigOption(0, "NOM"),
            new ConfigOption(1, "LPM1"),
            new ConfigOption(2, "LPM2"),
            new ConfigOption(3, "LPM3")
        };

        CmbWd.ItemsSource = new List<ConfigOption>
        {
            new ConfigOption(0, "Off (watchdog disabled)"),
            new ConfigOption(1, "On")
        };

        CmbFth.ItemsSource = new List<ConfigOption>
        {
            new ConfigOption(0, "Slow filter only (no fast filter)"),
            new ConfigOption(1, "6 LSBs"),
            new ConfigOption(2, "7 LSBs"),
            new ConfigOption(3, "9 LSBs"),
            new ConfigOption(4, "18 LSBs"),
            new ConfigOption(5, "21 LSBs"),
            new ConfigOption(6, "24 LSBs"),
            new ConfigOption(7, "10 LSBs")
        };

        CmbSf.ItemsSource = new List<ConfigOption>
        {
            new ConfigOption(0, "16× (default)"),
            new ConfigOption(1, "8×"),
            new ConfigOption(2, "4×"),
            new ConfigOption(3, "2×")
        };
    }

    // ---------------------------------------------------------------------
    // Чтение CONF из AS5600
    // ---------------------------------------------------------------------
    private void ReadFromDevice()
    {
        // Every read shares one try block, so a failure at any step skips the steps after it and
        // leaves their fields showing older values.
        try
        {
            ushort raw = Reader.ReadConfigurationRaw();
            TxtRaw.Text = $"Raw: 0x{raw:X4}  ({Convert.ToString(raw, 2).PadLeft(16, '0')}₂)";

            // Разбор битов регистра CONF
            int pwmf = (raw >> 14) & 0x03;
            // The fields sit at bits 15–14, 13–12, 11–10 and 9–8, bit 5, bits 4–2 and bits 1–0;
            // bits 7–6 are not read. For example, 0x1C03 gives pwmf 0, outs 1, hyst 3, pm 0, wd 0,
            // fth 0 and sf 3.
            int outs = (raw >> 12) & 0x03;
            int hyst = (raw >> 10) & 0x03;
            int pm   = (raw >> 8)  & 0x03;
            int wd   = (raw >> 5)  & 0x01;
            int fth  = (raw >> 2)  & 0x07;
            int sf   = raw & 0x03;

            SelectByCode(CmbPwmf, pwmf);
            SelectByCode(CmbOuts, outs);
            SelectByCode(CmbHyst, hyst);
            SelectByCode(CmbWd, wd);
            SelectByCode(CmbPm, pm);
            SelectByCode(CmbFth, fth);
            SelectByCode(CmbSf, sf);

            // Registers 0, 1, 3 and 5 are read and shown only as padded binary text; none of them
            // affect the lists.
            byte zmco = Reader.ReadRegister8(0); // ZMCO
            TxtZmco.Text = Convert.ToString(zmco, 2).PadLeft(8, '0');

            ushort zpos = Reader.ReadRegister16(1); // ZPOS.H
            TxtZpos.Text = Convert.ToString(zpos, 2).PadLeft(16, '0');

            ushort mpos = Reader.ReadRegister16(3); // MPOS.H
            TxtMpos.Text = Convert.ToString(mpos, 2).PadLeft(16, '0');

            ushort mang = Reader.ReadRegister16(5); // MANG.H
            TxtMang.Text = Convert.ToString(mang, 2).PadLeft(16, '0');
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка чтения регистра: {ex.Message}", "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Scans the items in order and selects the first one whose code matches; if nothing matches,
    /// the selection is cleared rather than left on an older option.
    /// </summary>
    private static void SelectByCode(ComboBox cmb, int code)
    {
        foreach (var item in cmb.Items)
        {
            if (item is ConfigOption opt && opt.Code == code)
            {
                cmb.SelectedItem = item;
                return;
            }
        }
        cmb.SelectedIndex = -1;
    }

    // ---------------------------------------------------------------------
    // Сборка 16-битного значения из выбранных опций
    // ---------------------------------------------------------------------
    private ushort BuildValue()
    {
        // If a list has no selection, its field is read as 0.
        int pwmf = GetSelectedCode(CmbPwmf);
        int outs = GetSelectedCode(CmbOuts);
        int hyst = GetSelectedCode(CmbHyst);
        int pm   = GetSelectedCode(CmbPm);
        int wd   = GetSelectedCode(CmbWd);
        int fth  = GetSelectedCode(CmbFth);
        int sf   = GetSelectedCode(CmbSf);

        // Each code is masked to its field width before it is shifted, so it cannot overwrite a
        // neighbouring field; bits 7–6 are always zero in the result.
        return (ushort)(
            ((pwmf & 0x03) << 14) |
            ((outs & 0x03) << 12) |
            ((hyst & 0x03) << 10) |
            ((pm   & 0x03) << 8)  |
            ((wd   & 0x01) << 5)  |
            ((fth  & 0x07) << 2)  |
            (sf    & 0x03));
    }

    private static int GetSelectedCode(ComboBox cmb)
    {
        return (cmb.SelectedItem as ConfigOption)?.Code ?? 0;
    }

    // ---------------------------------------------------------------------
    // Запись + верификация
    // ---------------------------------------------------------------------
    private void BtnRead_Click(object sender, RoutedEventArgs e)
    {
        ReadFromDevice();
    }

    private void BtnWrite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ushort newVal = BuildValue();
            // Nothing is written unless the user answers Yes.
            var result = MessageBox.Show(
                $"Записать в регистр CONF значение 0x{newVal:X4}?\n\n" +
                "Значение будет применено только до следующего сброса питания.\n" +
                "Для сохранения в OTP используйте процедуру BURN (не реализована в этом окне).",
                "Подтверждение записи", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            Reader.WriteConfiguration(newVal);

            // Верификация
            ushort verified = Reader.ReadConfigurationRaw();
            // The read-back is compared with the whole 16-bit word that was built, so it must
            // match exactly.
            if (verified != newVal)
            {
                MessageBox.Show(
                    $"Запись не подтверждена!\nОжидалось: 0x{newVal:X4}\nПрочитано: 0x{verified:X4}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show("Запись подтверждена.", "Успех",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // The lists are refreshed only when the check passes; after a mismatch they still
                // show what the user chose.
                ReadFromDevice();   // обновить отображение
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка записи: {ex.Message}", "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Writes a zero word at address 7 without asking first and without checking the result
            // by reading it back. The reread that follows then resets all lists to whatever the
            // device now returns.
            Reader.WriteRegister16(7, 0x0000); // CONF.H

            ReadFromDevice();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка записи: {ex.Message}", "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
