/*
 * Holds the main IDE page it is given so the debug page can reach its parent, then builds its XAML
 * content.
 */
using NLog;
using System.Windows;
using System.Windows.Controls;

namespace MinoNia
{
    /// <summary>
    /// LuaIDEDebugPage.xaml 的交互逻辑
    /// </summary>
    public partial class LuaIDEDebugPage : Page

    {
        LuaIDEPage mainPage;

        public LuaIDEDebugPage(LuaIDEPage main)
        {
            mainPage = main;
            InitializeComponent();


        }
    }
}
