using System.Windows;
using AS5600_энкодер;

namespace AS5600_энкодер
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
