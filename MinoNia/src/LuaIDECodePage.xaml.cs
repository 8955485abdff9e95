/*
 * Editor page for one Lua script. OpenFile loads a file into the text box, remembers its path and
 * sets the owning LuaIDEPage tab title. Ctrl+S writes the text back to that path. When no path
 * exists yet, Ctrl+S first shows a save dialog that starts in SemiConstants.LuaProgrammeDirectory,
 * creating that folder if needed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace MinoNia
{
    /// <summary>
    /// LuaIDECodePage.xaml 的交互逻辑
    /// </summary>
    public partial class LuaIDECodePage : Page
    {

        public String fileTitle = "Untitled";
        /// <summary>
        /// Null means the text has never been saved or opened. Ctrl+S uses this to decide whether
        /// to ask for a path.
        /// </summary>
        public String filePath = null;

        LuaIDEPage mainPage;

        public LuaIDECodePage(LuaIDEPage main)
        {
            mainPage = main;
            InitializeComponent();

        }

        public void OpenFile(String path)
        {
            try
            {
                // The path and title change only after the whole file has been read. A failure
                // shows a message box and keeps the previous path.
                StreamReader file = new System.IO.StreamReader(path);
                LuaCodingTextBox.Text = file.ReadToEnd();

                file.Close();
                filePath = path;
                mainPage.luaIDECode_layOutAnc.Title = System.IO.Path.GetFileName(filePath);
            }
            catch(Exception e)
            {
                MessageBox.Show("Failed to open file "+path + "\r\n" +e.ToString());
            }
        }

        private void LuaCodingTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers must be exactly Control, so Ctrl+Shift+S does not save.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if(filePath==null)
                {
                    Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                    saveFileDialog.FileName = "Untitled";
                    saveFileDialog.DefaultExt = ".lua";
                    saveFileDialog.Filter = "Lua script (.lua)|*.lua";
                    String lua_programme_path = SemiConstants.LuaProgrammeDirectory;
                    // CreateDirectory does nothing if the folder already exists.
                    System.IO.Directory.CreateDirectory(lua_programme_path);
                    saveFileDialog.InitialDirectory = (lua_programme_path);

                    Nullable<bool> result = saveFileDialog.ShowDialog();
                    // A cancelled dialog leaves filePath null, so the next Ctrl+S asks again.
                    if (result == true)
                    {
                        filePath = saveFileDialog.FileName;
                        StreamWriter file = new StreamWriter(filePath);
                        file.Write(LuaCodingTextBox.Text);
                        file.Close();
                    }
                }    
                else
                {
                    StreamWriter file = new StreamWriter(filePath);
                    file.Write(LuaCodingTextBox.Text);
                    file.Close();
                }         
                // Marking the key handled keeps the text box from processing Ctrl+S itself.
                e.Handled = true;
            }
        }
    }
}
