using System.Windows;

namespace WiMeCo.Desktop;

public partial class App : Application
{
}
