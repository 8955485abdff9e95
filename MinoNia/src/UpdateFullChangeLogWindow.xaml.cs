/*
 * Shows a full change log in a text box, with the window title built from a resource format string
 * filled in with the given item.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MinoNia
{
    /// <summary>
    /// UpdateFullChangeLogWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateFullChangeLogWindow : MetroWindow
    {
        public UpdateFullChangeLogWindow(String item, String log)
        {
            InitializeComponent();
            this.Title = String.Format(MinoNia.Resources.MainWindowText.FullChangeLog_Title, item);
            UpdateLogTextBox.Text = log;
        }
    }
}
