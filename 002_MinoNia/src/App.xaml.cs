using System;
using System.Windows;
using MahApps.Metro.Controls;

namespace MinoNia
{
    /// <summary>
    /// The program's start: the MahApps theme, then MainWindow.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The theme's dictionaries are compiled into the MahApps.Metro assembly. The stand-in
            // built where that package is not served holds none, so nothing is merged there.
            if (typeof(MetroWindow).Assembly.GetManifestResourceInfo("MahApps.Metro.g.resources") != null)
            {
                foreach (string dictionary in new[] { "Controls", "Fonts", "Themes/Dark.Blue" })
                {
                    Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/MahApps.Metro;component/Styles/" + dictionary + ".xaml") });
                }
            }
            new MainWindow().Show();
        }
    }
}
