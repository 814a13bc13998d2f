using System.Windows;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace camPresetSetting
{
    public partial class App : Application
    {
    }
}
