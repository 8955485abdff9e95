/*
 * Dialog that reads an export image width and height. On valid input it writes both to the owning
 * MainPage and sets its ExportParam_OK flag.
 */
using MahApps.Metro.Controls;
using MinoNia.Resources;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MinoNia {
    /// <summary>
    /// ExportBmpParamWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ExportBmpParamWindow : MetroWindow {

        MainPage mainPage;

        public ExportBmpParamWindow(MainPage p) {
            InitializeComponent();
            mainPage = p;
        }

        /// <summary>
        /// Both values must parse as unsigned integers from 500 to 4096 inclusive. Any failure,
        /// such as a width of 400, shows an error before either value is written, so MainPage keeps
        /// its old values.
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e) {
            try {
                uint w = uint.Parse(WidthTextBox.Text);
                uint h = uint.Parse(HeightTextBox.Text);
                if (w < 500 || w > 4096) throw new Exception();
                if (h < 500 || h > 4096) throw new Exception();

                mainPage.Export_Width = w;
                mainPage.Export_Height = h;
                mainPage.ExportParam_OK = true;
            } catch (Exception) {
                mainPage.ShowMessageBox(MainPageText.Error_Title_Text, MainPageText.ExportImageParamError);
            }

            // Runs on success and failure alike.
            this.Close();
        }
    }
}
