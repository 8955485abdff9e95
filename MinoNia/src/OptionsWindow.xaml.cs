/*
 * Lets the user open or empty three folders named in SemiConstants: saved layouts, page logs and
 * volatile page parameters. Each open handler hands the folder path to the shell. Each clear
 * handler deletes the files directly inside its folder, then disables its own button. Every
 * handler swallows exceptions, so a missing folder or a locked file gives no message. Closing the
 * window clears the owning MainWindow's IsOptionsWindowOpen flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace MinoNia
{
    /// <summary>
    /// OptionsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class OptionsWindow : MetroWindow
    {
        /// <summary>
        /// Owner window; its IsOptionsWindowOpen flag is reset from both the Closing and the Closed
        /// handlers.
        /// </summary>
        MainWindow mainWindow;
        public OptionsWindow(MainWindow mw)
        {
            this.mainWindow = mw;
            InitializeComponent();
        }

        private void ClearAllLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.IO.DirectoryInfo myFolder = new System.IO.DirectoryInfo(SemiConstants.LayoutDirectory);
                // GetFiles returns only top-level files, so subfolders and everything inside them
                // are left in place.
                foreach (System.IO.FileInfo nextFiles in myFolder.GetFiles())
                {
                    nextFiles.Delete();//删除文件
                }
                // Reached only if every delete succeeded. If any file fails, control jumps to the
                // catch and the button stays enabled for another try, but files already deleted
                // stay deleted.
                ClearLayoutButton.IsEnabled = false;
            }
            catch (Exception) { }
        }

        private void OpenLayoutDirButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starting a folder path opens it in the system file browser; a missing folder
                // throws, and the catch ignores it.
                System.Diagnostics.Process.Start(SemiConstants.LayoutDirectory);
            }
            catch (Exception) { }
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closed sets the same value again, so running both handlers leaves the flag false
            // either way.
            this.mainWindow.IsOptionsWindowOpen = false;
        }

        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            this.mainWindow.IsOptionsWindowOpen = false;
        }

        private void OpenPageLogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(SemiConstants.PageLogDirectory);
            }
            catch (Exception) { }
        }

        private void ClearPageLogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.IO.DirectoryInfo myFolder = new System.IO.DirectoryInfo(SemiConstants.PageLogDirectory);
                foreach (System.IO.FileInfo nextFiles in myFolder.GetFiles())
                {
                    nextFiles.Delete();//删除文件
                }
                // As with layouts, the button is disabled only after every page log was deleted.
                ClearPageLogButton.IsEnabled = false;
            }
            catch (Exception) { }
        }

        private void OpenPageParameterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(SemiConstants.ConfigVolatileDirectory);
            }
            catch (Exception) { }
        }

        private void ClearPageParameterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.IO.DirectoryInfo myFolder = new System.IO.DirectoryInfo(SemiConstants.ConfigVolatileDirectory);
                foreach (System.IO.FileInfo nextFiles in myFolder.GetFiles())
                {
                    nextFiles.Delete();//删除文件
                }
                // A failed delete skips this line, so the button stays enabled.
                ClearPageParameterButton.IsEnabled = false;
            }
            catch (Exception) { }
        }
    }
}
