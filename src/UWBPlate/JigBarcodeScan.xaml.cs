/*
 * Modal dialog that collects a left and a right jig barcode. Each must be 19 characters, the two
 * must differ, and left must come first. An accepted right scan sets DialogResult true, and the
 * caller then reads the codes from the public strJigLeft and strJigRight fields. Two helpers can
 * check a barcode against the PN-prefixed entries of the jig XML file.
 */
using System;
using System.Xml;
using System.IO;
using System.Windows;
using System.Windows.Input;

using TorvoRix;

namespace UWBPlate
{
    public partial class JigBarcodeScan : Window
    {
        private MainWindow mainWindow;
        private bool bLeftScanned = false;
        string jigBarcodeFile = Environment.CurrentDirectory + @"\Config\JigBarcode.xml";

        /// <summary>
        /// Set on each Return before validation, so after a rejected scan they hold the rejected
        /// text.
        /// </summary>
        public string strJigLeft;
        public string strJigRight;

        public JigBarcodeScan(MainWindow wnd)
        {
            mainWindow = wnd;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtLeftJig.Focus();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void txtLeftJig_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && txtLeftJig.Text != string.Empty)
            {
                strJigLeft = txtLeftJig.Text;

                // Jig labels must be exactly 19 characters; any other length leaves the left side
                // unaccepted, even after an earlier valid left scan.
                if (strJigLeft.Length == 19)
                {
                    bLeftScanned = true;
                    txtRightJig.Focus();
                }
                else
                {
                    bLeftScanned = false;
                    Notice.Content = "Invalid Jig barcode !";
                }
            }
        }

        private void txtRightJig_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && txtRightJig.Text != string.Empty)
            {
                // A right scan made before the left code is accepted is discarded.
                if (!bLeftScanned)
                {
                    MessageBoxWindow.ShowDialog("Please scan Left JIG.");
                    txtRightJig.Text = "";
                    return;
                }
                strJigRight = txtRightJig.Text;

                // The sameness check runs before the length check, so two identical 19-character
                // codes are still rejected.
                if (strJigLeft == strJigRight)
                {
                    Notice.Content = "This code is same with Left Jig!";
                    txtRightJig.Text = string.Empty;
                }
                else if (strJigRight.Length == 19)
                {
                    this.DialogResult = true;
                }
                else
                {
                    // The text stays in the box here, unlike the same-code case, which clears it.
                    Notice.Content = "Invalid Jig barcode !.";
                }
            }
        }

        /// <summary>
        /// Looks for element PN plus the part number under JigBarcode and compares its Left child
        /// with the given code. A missing file passes and a missing element fails. A missing Left
        /// child throws, is logged, and fails.
        /// </summary>
        private bool CheckJigLeft(string partNo, string barcodeLeft)
        {
            if (File.Exists(jigBarcodeFile))
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    xmlDoc.Load(jigBarcodeFile);

                    XmlNode main = xmlDoc.SelectSingleNode("/JigBarcode/PN" + partNo);
                    if (main != null)
                    {
                        if (main["Left"].InnerText != barcodeLeft)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("JigBarcodeScan:CheckJigLeft : " + ex.Message + " ---" + jigBarcodeFile);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Works like CheckJigLeft but compares the Right child.
        /// </summary>
        private bool CheckJigRight(string partNo, string barcodeRight)
        {
            if (File.Exists(jigBarcodeFile))
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    xmlDoc.Load(jigBarcodeFile);

                    XmlNode main = xmlDoc.SelectSingleNode("/JigBarcode/PN" + partNo);
                    if (main != null)
                    {
                        if (main["Right"].InnerText != barcodeRight)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("JigBarcodeScan:CheckJigRight : " + ex.Message + " ---" + jigBarcodeFile);
                    return false;
                }
            }
            return true;
        }
    }
}
