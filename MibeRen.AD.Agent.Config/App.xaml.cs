using System.Windows;

namespace MibeRen.AD.Agent.Config
{
    /// <summary>
    /// The settings window's start: it opens SettingsPage.
    /// </summary>
    public partial class App : Application
    {
    }
}
