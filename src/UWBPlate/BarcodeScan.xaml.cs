/*
 * Modal dialog that takes a left and an optional right product label from a scanner and validates
 * each one. Each label is checked against the laser-marking database, the RF database, the main
 * window's first lot and model, the Plate_Assy table and the jig XML file; DialogResult becomes
 * true once the labels pass. Keystrokes are buffered in PreviewTextInput and used when Return
 * arrives in KeyDown. Every database step opens a fresh connection through ConnectDb into the
 * shared sqlConnection field and closes it before returning. The caller reads the accepted labels
 * with GetLabelData after the dialog closes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Xml;

using TorvoRix;

namespace UWBPlate
{
    /// <summary>
    /// BarcodeScan.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class BarcodeScan : Window
    {
        /// <summary>
        /// Taken from the application's main window in the constructor. It supplies the database
        /// settings, the expected jig barcodes, the first lot and model, and the DB status icon.
        /// </summary>
        private MainWindow mainWindow;
        private DBConf dbConf;
        /// <summary>
        /// Replaced by each ConnectDb call; the query methods use and close whatever connection the
        /// last call opened.
        /// </summary>
        private SqlConnection sqlConnection;
        /// <summary>
        /// Set only after the left label passes every check; the right handler refuses input until
        /// then.
        /// </summary>
        private bool bLeftScanned = false;
        private string jigBarcodeFile = Environment.CurrentDirectory + @"\Config\JigBarcode.xml";

        private string strBarcodeLeft;
        private string strBarcodeRight;
        /// <summary>
        /// Raw scanner text gathered by PreviewTextInput. On Return it is used instead of the text
        /// box content, then reset to empty.
        /// </summary>
        private string leftInput = "";
        private string rightInput = "";

        /// <summary>
        /// Filled in place by CheckBarcode through ref parameters and handed out by GetLabelData.
        /// </summary>
        private ModelInfo scannedLeft = new ModelInfo();
        private ModelInfo scannedRight = new ModelInfo();

        public BarcodeScan()
        {
            // Assumes the application's main window is a MainWindow; the cast throws otherwise.
            mainWindow = (MainWindow)Application.Current.MainWindow;
            dbConf = mainWindow.dbConf;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtLeftLabel.Focus();
            // The right side starts enabled each time the dialog loads; LeftOnly_Click changes
            // this.
            mainWindow.RightUse = true;
        }

        public void GetLabelData(ref ModelInfo leftLabel, ref ModelInfo rightLabel)
        {
            // Hands out the dialog's left and right results through ref parameters; call it after
            // ShowDialog has returned.
            leftLabel = this.scannedLeft;
            rightLabel = this.scannedRight;
        }

        private void txtLeftLabel_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            leftInput = leftInput + e.Text;
        }

        private void txtLeftLabel_KeyDown(object sender, KeyEventArgs e)
        {
            // Return on an empty box does nothing. The buffered input, not the box text, becomes
            // the barcode, with leading carriage returns trimmed.
            if (e.Key == Key.Return && txtLeftLabel.Text != string.Empty)
            {
                this.Notice.Content = "";
                txtLeftLabel.Text = leftInput.TrimStart('\r');
                strBarcodeLeft = leftInput.TrimStart('\r');
                this.scannedLeft.DataMatrix = leftInput.TrimStart('\r');
                leftInput = "";

                string errorMsg = "";
                // The left label is accepted only if both the database checks and the jig check
                // pass. On failure the box is cleared, and since leftInput was already reset the
                // next scan starts fresh.
                if (CheckBarcode(strBarcodeLeft, ref this.scannedLeft, ref errorMsg))
                {
                    if (CheckJigBarcode(this.scannedLeft.ModelNo, "Left", mainWindow.strJigLeft))
                    {
                        bLeftScanned = true;
                        // With LeftOnly checked, a valid left label alone closes the dialog;
                        // otherwise focus moves to the right box and the left box is locked.
                        if (LeftOnly.IsChecked == true)
                        {
                            this.DialogResult = true;
                        }
                        else 
                        { 
                            txtRightLabel.Focus(); 
                        }
                        txtLeftLabel.IsReadOnly = true;
                    }
                    else
                    {
                        this.Notice.Content = "Jig barcode doesn't match!";
                        Logger.Instance.Warn("Left Jig barcode doesn't match!");
                        txtLeftLabel.Text = "";
                    }
                }
                else
                {
                    this.Notice.Content = errorMsg;
                    Logger.Instance.Warn("Left barcode : " + errorMsg);
                    txtLeftLabel.Text = "";
                }
            }
        }


        private void txtRightLabel_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            rightInput = rightInput + e.Text;
        }

        private void txtRightLabel_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && txtRightLabel.Text != string.Empty)
            {
                this.Notice.Content = "";

                // A right scan made before the left label is accepted is discarded together with
                // its buffer.
                if (!bLeftScanned)
                {
                    this.Notice.Content = "Please scan Left DUT first.";
                    Logger.Instance.Warn("Please scan Left DUT first.");
                    txtRightLabel.Text = "";
                    rightInput = "";
                    return;
                }

                txtRightLabel.Text = rightInput.TrimStart('\r');
                strBarcodeRight = rightInput.TrimStart('\r');
                this.scannedRight.DataMatrix = rightInput.TrimStart('\r');
                rightInput = "";

                // Scanning the same label twice is rejected before any database lookup. Both boxes
                // are cleared, but bLeftScanned stays set and the left box stays read-only, so
                // only a new right scan is needed.
                if (strBarcodeLeft == strBarcodeRight)
                {
                    this.Notice.Content = "Left and right barcode should not be same!";
                    Logger.Instance.Warn("Left and right barcode should not be same!");
                    txtLeftLabel.Text = "";
                    txtRightLabel.Text = "";
                    return;
                }

                string errorMsg = "";
                bool bRightPassed = false;
                // bRightPassed records the result instead of returning, so the lot and model
                // comparison below still runs even when the right label failed.
                if (CheckBarcode(strBarcodeRight, ref this.scannedRight, ref errorMsg))
                {
                    if(CheckJigBarcode(this.scannedRight.ModelNo, "Right", mainWindow.strJigRight))
                    {
                        bRightPassed = true;
                    }
                    else
                    {
                        this.Notice.Content = "Jig barcode doesn't match!";
                        Logger.Instance.Warn("Right Jig barcode doesn't match!");
                    }
                }
                else
                {
                    this.Notice.Content = errorMsg;
                    txtRightLabel.Text = "";
                }

                // When the main window has no first lot or model, the two labels are compared with
                // each other here. When it has them, CheckBarcode has already compared each label
                // to those values.
                if (mainWindow.LotNo1st == "" || mainWindow.ModelNo1st == "")
                {
                    if (this.scannedLeft.LotNo != this.scannedRight.LotNo)
                    {
                        MessageBoxWindow.ShowDialog("Lot No. doesn't match!");
                        Logger.Instance.Warn("Lot No. doesn't match!");
                        txtRightLabel.Text = "";
                        return;
                    }
                    else
                    {
                        // Model numbers are compared only when LeftOnly is unchecked; lot numbers
                        // are always compared on this path.
                        if (LeftOnly.IsChecked == false)
                        {
                            if (this.scannedLeft.ModelNo != this.scannedRight.ModelNo)
                            {
                                MessageBoxWindow.ShowDialog("Model No. doesn't match!");
                                Logger.Instance.Warn("Model No. doesn't match!");
                                txtRightLabel.Text = "";
                                return;
                            }
                        }
                    }
                }

                // The pair is accepted only once the cross-check above has passed.
                if (bRightPassed)
                {
                    this.DialogResult = true;
                }
                // Reached both after acceptance and after a failed right label; either way both
                // boxes are cleared and unlocked.
                txtRightLabel.Text = string.Empty;
                txtLeftLabel.Text = string.Empty;
                txtRightLabel.IsReadOnly = false;
                txtLeftLabel.IsReadOnly = false;
            }
        }

        /// <summary>
        /// The checks run in a fixed order. GetModelData comes first because it fills ProcessLabel,
        /// which GetLotNo looks up as the RF serial. The first-lot comparison then needs the LotNo
        /// and ModelNo just filled, and the duplicate check runs last. Returns true only when
        /// CheckExistInUWBPlate reports 1.
        /// </summary>
        private bool CheckBarcode(string dataMatrix, ref ModelInfo modelInfo, ref string errorMsg)
        {
            if (!GetModelData(dataMatrix, ref modelInfo, ref errorMsg))
            {
                Logger.Instance.Warn(errorMsg);
                return false;
            }
            if (!GetLotNo(ref modelInfo, ref errorMsg))
            {
                Logger.Instance.Warn(errorMsg);
                return false;
            }

            // If either first value is set, both comparisons run. So with an empty first lot and a
            // set first model, any label with a non-empty LotNo fails the lot check.
            if (mainWindow.LotNo1st != "" || mainWindow.ModelNo1st != "")
            {
                if (modelInfo.LotNo != mainWindow.LotNo1st)
                {
                    MessageBoxWindow.ShowDialog("Lot No. doesn't match!");
                    Logger.Instance.Warn("Lot No. doesn't match!");
                    return false;
                }

                if (modelInfo.ModelNo != mainWindow.ModelNo1st)
                {
                    MessageBoxWindow.ShowDialog("Model No. doesn't match!");
                    Logger.Instance.Warn("Model No. doesn't match!");
                    return false;
                }
            }

            // 1 means no PASS row exists yet and 0 means one does. -1 or -2 mean the query could
            // not run or failed.
            int nExist = CheckExistInUWBPlate(dataMatrix, ref errorMsg);
            if (nExist != 1)
            {
                MessageBoxWindow.ShowDialog(errorMsg);
                Logger.Instance.Warn(errorMsg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up the scanned label in Laser_marking and reads only the first matching row.
        /// Product type, car model, model number and serial are copied into modelInfo even when
        /// Laser_Result is not PASS.
        /// </summary>
        private bool GetModelData(string dataMatrix, ref ModelInfo modelInfo, ref string errorMsg)
        {
            bool bRet = false;
            if (!ConnectDb(dbConf.LaserMarkingDB, ref errorMsg))
            {
                MessageBoxWindow.ShowDialog(errorMsg);
                Logger.Instance.Warn(errorMsg);
                mainWindow.SetIconDbStatus(2);
                return false;
            }
            if (sqlConnection.State == ConnectionState.Open)
            {
                mainWindow.SetIconDbStatus(1);
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandText = "select * from Laser_marking WHERE Laser_Label = @label";
                sqlCommand.Parameters.AddWithValue("@label", dataMatrix);

                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            modelInfo.ProductType = reader["Product_Type"].ToString().Trim();
                            modelInfo.CarModel = reader["Model"].ToString().Trim();
                            modelInfo.ModelNo = reader["Model_No"].ToString().Trim();
                            modelInfo.ProcessLabel = reader["Serial_No"].ToString().Trim();

                            // The comparison ignores case and surrounding spaces, so a stored
                            // value such as " pass" counts as PASS.
                            if (reader["Laser_Result"].ToString().Trim().ToUpper() == "PASS")
                                bRet = true;
                            else
                                errorMsg = "Laser_Result is fail";

                            Logger.Instance.Debug("model No : " + modelInfo.ModelNo);
                            Logger.Instance.Debug("Serial_No : " + modelInfo.ProcessLabel);
                        }
                        else
                        {
                            errorMsg = "There is no data matching the laser label!";
                            bRet = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorMsg = "Failed to get laser data! : " + ex.Message;
                    Logger.Instance.Error("DB execute error : " + sqlCommand + " " + ex.Message);
                    bRet = false;
                }
                // Closed on every path past the open check, including after an exception.
                sqlConnection.Close();
            }
            return bRet;
        }

        /// <summary>
        /// Finds the RF record for the serial that GetModelData stored, limited to rows with
        /// RF_FLAG '1', and derives LotNo from its production date.
        /// </summary>
        private bool GetLotNo(ref ModelInfo modelInfo, ref string errorMsg)
        {
            bool bRet = false;
            if (!ConnectDb(dbConf.UWBDB, ref errorMsg))
            {
                MessageBoxWindow.ShowDialog(errorMsg);
                Logger.Instance.Warn(errorMsg);
                mainWindow.SetIconDbStatus(2);
                return false;
            }
            if (sqlConnection.State == ConnectionState.Open)
            {
                mainWindow.SetIconDbStatus(1);
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandText = "select * from RF WHERE RF_Serial_No = @serial and RF_FLAG ='1'";
                // A null ProcessLabel is sent as SQL NULL, which the equality in the WHERE clause
                // never matches, so the not-found message results.
                sqlCommand.Parameters.AddWithValue("@serial", (object)modelInfo.ProcessLabel ?? DBNull.Value);

                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string Date = reader["RF_Production_Date"].ToString().Trim();

                            if (reader["RF_Result"].ToString().Trim().ToUpper() == "PASS")
                                bRet = true;
                            else
                                errorMsg = "RF_Result is fail";

                            // Parsed after the result check, so a failing RF row still gets a
                            // LotNo. An unparsable date throws into the catch below and is
                            // reported as an RF data failure. The lot keeps only the eight digits
                            // of year, month and day, dropping the time.
                            DateTime dateTime = DateTime.Parse(Date);
                            modelInfo.LotNo = dateTime.ToString("yyyyMMdd");
                            Logger.Instance.Debug("RF_Production_Date : " + Date);
                            Logger.Instance.Debug("lot No : " + modelInfo.LotNo);
                        }
                        else
                        {
                            errorMsg = "There is no data matching the Serial_No!";
                            bRet = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorMsg = "Failed to get RF data! : " + ex.Message;
                    Logger.Instance.Error("DB execute error : " + sqlCommand + " " + ex.Message);
                    bRet = false;
                }
                sqlConnection.Close();
            }
            return bRet;
        }

        /// <summary>
        /// Builds a SQL Server connection string on port 1433 from dbConf and the given database
        /// name, then opens it. On failure only the message is set, and the log line leaves out the
        /// password.
        /// </summary>
        private bool ConnectDb(string dbName, ref string errorMsg)
        {
            string DbStr = string.Format("server = {0},1433; uid = {1}; pwd = {2}; database = {3}", dbConf.IP, dbConf.UserID, dbConf.Pwd, dbName);

            sqlConnection = new SqlConnection();
            sqlConnection.ConnectionString = DbStr;
            try
            {
                sqlConnection.Open();
            }
            catch (Exception)
            {
                errorMsg = "Failed to open DB!";
                Logger.Instance.Error("DB connecting error : " + string.Format("server = {0},1433; uid = {1}; database = {2}", dbConf.IP, dbConf.UserID, dbName));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for element JB plus the model number under JigBarcode and compares its Left or
        /// Right child, named by subKey, with the jig barcode from the main window. A missing file
        /// passes the check and a missing model element fails it. A missing child throws, is
        /// logged, and fails.
        /// </summary>
        private bool CheckJigBarcode(string partNo, string subKey, string barcodeInput)
        {
            if (File.Exists(jigBarcodeFile))
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    xmlDoc.Load(jigBarcodeFile);

                    XmlNode main = xmlDoc.SelectSingleNode("/JigBarcode/JB" + partNo);
                    if(main != null)
                    {
                        if (main[subKey].InnerText != barcodeInput)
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
                    Logger.Instance.Error("JigBarcodeScan:CheckJigBarcode : " + ex.Message + " ---" + jigBarcodeFile);
                    return false;
                }
            } 
            return true;
        }

        /// <summary>
        /// Returns 1 when no PASS row in Plate_Assy has this barcode and 0 when one does. Returns
        /// -1 when the connection cannot be opened or is not open, and -2 when the query throws.
        /// </summary>
        private int CheckExistInUWBPlate(string strBarcode, ref string errorMsg)
        {
            if (!ConnectDb(dbConf.UWBDB, ref errorMsg))
            {
                MessageBoxWindow.ShowDialog(errorMsg);
                Logger.Instance.Warn(errorMsg);
                mainWindow.SetIconDbStatus(2);
                return -1;
            }
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = sqlConnection;
            sqlCommand.CommandText = "select * from Plate_Assy where Barcode = @param1 and Result='PASS'";
            sqlCommand.Parameters.AddWithValue("@param1", strBarcode);
            
            if (sqlConnection.State == ConnectionState.Open)
            {
                mainWindow.SetIconDbStatus(1);
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            errorMsg = "This label has already been made!";
                            sqlConnection.Close();
                            return 0; //이미 해당 바코드에 대한 데이터가 있음
                        }
                        else
                        {
                            sqlConnection.Close();
                            return 1; //해당 바코드에 대한 데이터가 없음
                        }
                    }
                }
                catch (Exception)
                {
                    errorMsg = "Failed to get data from DB. \r\nPlease check UWB PLATE table or fields.";
                    Logger.Instance.Error("DB execute error : " + sqlCommand.CommandText);
                    sqlConnection.Close();
                    return -2;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// Reads BUM from the first row of table 4M through the current sqlConnection without
        /// opening it. It returns an empty string unless a connection is already open; an empty
        /// table also gives an empty string.
        /// </summary>
        private string Check4M(ref string errorMsg)
        {
            string bum = "";

            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = sqlConnection;
            sqlCommand.CommandText = "select * from \"4M\"";

            if (sqlConnection.State == ConnectionState.Open)
            {
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            bum = reader["BUM"].ToString().Trim();
                        }
                    }
                }
                catch (Exception)
                {
                    errorMsg = "Failed to get data from DB. \r\nPlease check '4M' table.";
                    Logger.Instance.Error("DB execute error : " + sqlCommand.CommandText);
                }
            }

            return bum;
        }

        /// <summary>
        /// Disabling the right box and clearing RightUse keep the main window in step with a
        /// left-only run.
        /// </summary>
        private void LeftOnly_Click(object sender, RoutedEventArgs e)
        {
            if (LeftOnly.IsChecked == true)
            {
                txtRightLabel.IsEnabled = false;
                mainWindow.RightUse = false;
            }
            else
            {
                txtRightLabel.IsEnabled = true;
                mainWindow.RightUse = true;
            }
        }

        /// <summary>
        /// Closes whichever connection ConnectDb last created.
        /// </summary>
        private void CloseDb()
        {
            sqlConnection.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that no labels were accepted.
            this.DialogResult = false;
        }
    }

}
