using System.Windows;

namespace camPresetSetting
{
    public partial class App : Application
    {
    }
}
