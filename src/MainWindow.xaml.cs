/*
 * Main window that connects an As5600Reader on a chosen channel and makes it the data context, so
 * the window's bindings show its values. A DispatcherTimer calls UpdateStatus every 200 ms while
 * automatic polling is on, and the same read runs from a button. Events and errors are written
 * with a timestamp to a text log. The configuration dialog is opened modally with this window's
 * reader, and polling is paused while it is open.
 */
using System;
using System.Windows;
using As5600Encoder;
using System.Windows.Controls;
using System.Windows.Threading;

public partial class MainWindow : Window
{
    public As5600Reader Encoder { get; set; }
    /// <summary>
    /// DispatcherTimer raises Tick on the UI thread, so DoRead can touch controls directly.
    /// </summary>
    private readonly DispatcherTimer PollTimer = new DispatcherTimer();

    public MainWindow()
    {
        InitializeComponent();

        PollTimer.Interval = TimeSpan.FromMilliseconds(200);
        PollTimer.Tick += (s, e) => DoRead();

        Encoder = new As5600Reader(); // Инициализируем объект, но не подключаемся
        this.DataContext = Encoder;   // Указываем UI на этот объект, чтобы всё отображалось
    }

    private void RefreshNumDevices(object sender, RoutedEventArgs e)
    {
        UpdateDevicesList();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateDevicesList();
    }

    private void UpdateDevicesList()
    {
        CmbChannel.Items.Clear();
        // Channels are listed as indexes 0 to NumChannels − 1, and Connect receives the selected
        // index. With no channels the selection stays at −1.
        for (int i = 0; i < As5600Reader.NumChannels; i++)
        {
            CmbChannel.Items.Add(i);
        }
        
        if (CmbChannel.Items.Count > 0) 
        {
            CmbChannel.SelectedIndex = 0;
        }
    }

    private void Log(string msg)
    {
        TxtLog.AppendText($"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
        TxtLog.ScrollToEnd();
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        // The same button both connects and disconnects, depending on IsConnected.
        if (Encoder?.IsConnected == true)
        {
            try
            {
                // Если подключены - разрываем соединение
                Encoder?.Disconnect();
                Encoder = null; // Очищаем ссылку, но DataContext по прежнему указывает на прошлый объект
            }
            catch
            {
                // Ignore disconnect errors
            }
            finally
            {
                // This runs in finally, so the checkbox is cleared and the closing is logged even
                // if Disconnect throws.
                ChkAuto.IsChecked = false;
                Log("Соединение закрыто");
            }
            return;
        }

        // Если не подключены - подключаемся
        try
        {
            // A new reader is created on every connect attempt and set as the data context before
            // Connect is called.
            Encoder = new As5600Reader(); // Пересоздаем даже если null был ранее
            this.DataContext = Encoder;   // Указываем UI на новый объект
            // A false result is only logged, while an exception is both logged and shown in a
            // message box.
            if (Encoder.Connect(CmbChannel.SelectedIndex, 400000))
            {
                Log($"Соединение установлено, AS5600 найден по адресу 0x36");
            }
            else
            {
                Log($"Соединение не установлено");
            }
        }
        catch (Exception ex)
        {
            Log("Ошибка: " + ex.Message);
            MessageBox.Show(ex.Message, "Ошибка подключения");
        }
    }

    private void BtnRead_Click(object sender, RoutedEventArgs e)
    {
        DoRead();
    }

    private void ChkAuto_Changed(object sender, RoutedEventArgs e)
    {
        if (ChkAuto.IsChecked == true) PollTimer.Start();
        else PollTimer.Stop();
    }

    private void DoRead()
    {
        // After a disconnect Encoder is null, so timer ticks and button clicks return here without
        // reading.
        if (Encoder == null || !Encoder.IsConnected) return;

        try
        {
            // Обновляем статус, чтобы увидеть новые значения
            Encoder.UpdateStatus();
        }
        catch (Exception ex)
        {
            Log("Read error: " + ex.Message);
            // Clears automatic polling after a failure instead of retrying on every tick.
            ChkAuto.IsChecked = false;
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The timer is stopped before disconnecting so that no tick runs during shutdown.
        PollTimer.Stop();
        Encoder?.Disconnect();
    }

    private void OpenConfigRegisterWindow(object sender, RoutedEventArgs e)
    {
        try
        {
            // Останавливаем таймер опроса, чтобы избежать конкурентного доступа во время чтения/записи
            bool wasPolling = ChkAuto.IsChecked == true;
            if (wasPolling)
            {
                PollTimer.Stop();
                ChkAuto.IsChecked = false;
            }

            // ShowDialog blocks until the dialog closes, and the dialog reads the device as soon
            // as it is built. If Encoder is null, its constructor throws and the catch below
            // reports it.
            ConfigWindow configWnd = new ConfigWindow(Encoder);
            configWnd.ShowDialog();

            // После закрытия окна конфигурации — возобновляем опрос, если он был активен
            if (wasPolling && Encoder.IsConnected)
            {
                ChkAuto.IsChecked = true;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка окна конфигурации: {ex.Message}", "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearLog(object sender, RoutedEventArgs e)
    {
        TxtLog.Clear();
    }
}
