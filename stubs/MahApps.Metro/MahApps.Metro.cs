// Stand-in for the MahApps.Metro package (with ControlzEx and MahApps.Metro.IconPacks), which is not
// served here; on Windows MinoNia takes the real packages. Only what MinoNia uses: MetroWindow is a
// plain WPF Window, PackIconFontAwesome a Control that holds its Kind and Spin.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}

namespace MahApps.Metro.IconPacks
{
    public enum PackIconFontAwesomeKind
    {
        SyncSolid,
        CheckSolid
    }

    public class PackIconFontAwesome : Control
    {
        public PackIconFontAwesomeKind Kind { get; set; }

        public bool Spin { get; set; }
    }
}

namespace ControlzEx.Theming
{
    // MinoNia imports this namespace and uses nothing from it; this type only makes it exist.
    internal static class NamespaceHolder
    {
    }
}
