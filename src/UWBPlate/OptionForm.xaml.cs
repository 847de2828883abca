/*
 * Shows the main window's COM port, baud rate and line number in text boxes and, on Save, writes
 * the edited values as XML to the main window's ConfigFile path. The text boxes are filled from
 * mainWindow.config on load, and the file is written from a fresh Config object, so Save never
 * changes the main window's own object.
 */
using System;
using System.Windows;
using System.Xml.Serialization;

using TorvoRix;

namespace UWBPlate
{
    /// <summary>
    /// Edits the station settings of Config.xml. The main window reloads them after this closes.
    /// </summary>
    public partial class OptionForm : Window
    {
        /// <summary>
        /// Set by the constructor; it supplies both the values shown and the file path written.
        /// </summary>
        private MainWindow mainWindow;

        public OptionForm(MainWindow wnd)
        {
            mainWindow = wnd;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtCommPort.Text = mainWindow.config.COMMPORT;
            txtBaudrate.Text = mainWindow.config.Baudrate.ToString();
            txtLineNo.Text = mainWindow.config.LineNo;
        }

        /// <summary>
        /// A baud rate that is not a whole number saves nothing. On a failed write the form stays
        /// open.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            int baudrate;
            if (!int.TryParse(txtBaudrate.Text, out baudrate))
            {
                Notice.Content = "Baud rate must be a whole number!";
                return;
            }

            // A new object holding only the three edited fields; the whole file is replaced by
            // these values.
            Config config = new Config();
            config.COMMPORT = txtCommPort.Text;
            config.Baudrate = baudrate;
            config.LineNo = txtLineNo.Text;
            try
            {
                // A StreamWriter opened on a path truncates any existing file; the using block
                // disposes it, which flushes the XML to disk before the form closes.
                using (var writer = new System.IO.StreamWriter(mainWindow.ConfigFile))
                {
                    var serializer = new XmlSerializer(typeof(Config));
                    serializer.Serialize(writer, config);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("OptionForm:Save_Click : " + ex.Message + " ---" + mainWindow.ConfigFile);
                MessageBoxWindow.ShowDialog("Failed to save config!");
                return;
            }
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
