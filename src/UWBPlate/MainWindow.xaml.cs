/*
 * Runs an operator station for plate assembly. After the config, DB and ID settings load, a jig
 * scan dialog enables Start. Each Start press runs a background loop that shows a label scan
 * dialog, drives a device over a serial port, writes the outcome to the Plate_Assy table and
 * refreshes the lot counters. The worker thread reaches the window only through the
 * Dispatcher.Invoke helpers DisplayText, ShowMessageBox, SetLableBackground and SetIconDbStatus.
 * The scanned left and right ModelInfo objects, the two jig strings and LotNo1st are the state
 * shared between the scan, the DB writes and the count queries.
 */
using TorvoRix;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using static System.Net.Mime.MediaTypeNames;

namespace UWBPlate
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These paths resolve against the process working directory at construction, not the
        /// executable's folder. Starting the program from another folder makes ReadConfig,
        /// ReadDBInfo and ReadLoginInfo report a missing file, and Window_Loaded then exits.
        /// </summary>
        public readonly string IDInfoFile = Environment.CurrentDirectory + "\\Config\\Id.xml";
        public readonly string ConfigFile = Environment.CurrentDirectory + "\\Config\\Config.xml";
        public readonly string dbInfoFile = Environment.CurrentDirectory + "\\Config\\db.xml";
        /// <summary>
        /// Jig IDs copied from the startup jig scan dialog. SaveToDb writes them into the JIG_NO
        /// column, the left one with the left plate and the right one with the right plate.
        /// </summary>
        public string strJigLeft;
        public string strJigRight;

        /// <summary>
        /// Database name used only by IsOpenedDBConnection. GetLotTotalCount and SaveToDb connect
        /// to dbConf.UWBDB instead.
        /// </summary>
        public string DbName = "DB_HM";
        /// <summary>
        /// Lot and model of the first confirmed scan. They are set only while both are still empty,
        /// so the lot counters keep following that first lot even when later scans bring a
        /// different lot number.
        /// </summary>
        public string LotNo1st = "";
        public string ModelNo1st = "";
        /// <summary>
        /// Filled by BarcodeScan.GetLabelData on each confirmed scan and read later by SaveToDb, so
        /// every new scan replaces what the next DB write records.
        /// </summary>
        ModelInfo scannedLeft = new ModelInfo();
        ModelInfo scannedRight = new ModelInfo();

        public Config config = new Config();
        public DBConf dbConf = new DBConf();
        public LoginInfo loginInfo = new LoginInfo();
        public LabelData labelData = new LabelData();
        SerialComm serialComm = new SerialComm();

        bool bActivated = false;
        /// <summary>
        /// When true, SaveToDb also looks up and writes the right plate's row after the left one.
        /// </summary>
        public bool RightUse = true;
        /// <summary>
        /// Cached connection managed by IsOpenedDBConnection. SaveToDb declares a local variable
        /// with the same name, so its connection is separate from this field.
        /// </summary>
        SqlConnection sqlConnection;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The config, DB and ID settings must all load before anything else runs. Any failure
        /// exits the process after a dialog.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);

            if (!ReadConfig())
            {
                MessageBoxWindow.ShowDialog("Failed to read config!");
                Environment.Exit(0);
            }
            if (!ReadDBInfo())
            {
                MessageBoxWindow.ShowDialog("Failed to read db info!");
                Environment.Exit(0);
            }
            if (!ReadLoginInfo())
            {
                MessageBoxWindow.ShowDialog("Failed to read id info!");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Runs after the first render, so the jig scan dialog opens over a drawn window. Start
        /// stays disabled unless that dialog returns true.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            JigBarcodeScan jigBarcodeScan = new JigBarcodeScan(this);
            jigBarcodeScan.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            jigBarcodeScan.ShowDialog();
            if (jigBarcodeScan.DialogResult == true)
            {
                SetActivate(true);

                strJigLeft = jigBarcodeScan.strJigLeft;
                strJigRight = jigBarcodeScan.strJigRight;
            }
            else
            {
                SetActivate(false);
            }
            // Filled in whatever the jig dialog returned, so the ID and line number show even when
            // the jig scan is cancelled.
            txtID.Text = loginInfo.ID;
            txtLineNo.Text = config.LineNo;
        }

        /// <summary>
        /// Runs DoWork on a thread-pool task, so the modal scan dialogs and the blocking serial
        /// waits do not freeze the window.
        /// </summary>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            Task run = new Task(DoWork);
            run.Start();
        }

        /// <summary>
        /// Repeats scan, device cycle, DB write and count refresh until one of these happens: a
        /// scan is cancelled, the serial port will not open, a DB write fails or the count query
        /// fails. A device FAIL is recorded and the loop goes on. Start is disabled for the whole
        /// loop and re-enabled on exit, so this button cannot start a second loop while one runs.
        /// </summary>
        void DoWork()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
            delegate ()
            {
                Start.IsEnabled = false;
            }));

            while (true)
            {
                // Each pass starts with a blank gray result label.
                SetLableBackground(Result, System.Windows.Media.Colors.Gainsboro, "");
                bool bResult = false;

                // The scan dialog must be created and shown on the UI thread. Invoke blocks this
                // worker until the dialog closes, so bResult is set before it is tested below.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    BarcodeScan barcodeScan = new BarcodeScan();
                    barcodeScan.Owner = this;
                    barcodeScan.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    barcodeScan.ShowDialog();
                    bResult = (bool)barcodeScan.DialogResult;
                    if (bResult)
                    {
                        barcodeScan.GetLabelData(ref scannedLeft, ref scannedRight);
                        // Only the left plate's label feeds the first lot and model and the four
                        // text boxes.
                        if (LotNo1st == "" && ModelNo1st == "")
                        {
                            LotNo1st = scannedLeft.LotNo;
                            ModelNo1st = scannedLeft.ModelNo;
                        }

                        txtLotNo.Text = scannedLeft.LotNo;
                        txtCarModel.Text = scannedLeft.CarModel;
                        txtModelNo.Text = scannedLeft.ModelNo;
                        txtType.Text = scannedLeft.ProductType;
                    }
                }));
                if (bResult == false)
                {
                    SetLableBackground(Result, System.Windows.Media.Colors.Salmon, "NG");
                    break;
                }

                string errorMsg = "";

                // PlcStart returns -3 when the port does not open, 1 after a press followed by a
                // release, -1 after an error code, and 0 when the polling runs out with no error
                // seen.
                int result = PlcStart(ref errorMsg);

                if (result == -3)
                {
                    // serial port open fail
                    ShowMessageBox(errorMsg);
                    DisplayText(Notice, errorMsg);
                    SetLableBackground(Result, System.Windows.Media.Colors.Salmon, "Error");
                    break;
                }
                else if (result == 1)
                {
                    // success
                    // Upload to DB
                    if (!SaveToDb("PASS", "E00", ref errorMsg))
                    {
                        ShowMessageBox(errorMsg);
                        DisplayText(Notice, errorMsg);

                        SetLableBackground(Result, System.Windows.Media.Colors.Salmon, "NG");
                        break;
                    }
                    else
                    {
                        DisplayText(Notice, "DB Upload completed.");
                    }
                    SetLableBackground(Result, System.Windows.Media.Colors.MediumSeaGreen, "OK");
                }
                else if (result <= 0)
                {
                    string errCode;
                    // Device codes 01 to 04 become E01 to E04, and anything else is stored as E05.
                    // For example, an emergency followed by a release returns -1 with "02" and is
                    // stored as E02. A run that saw an error but timed out carries "time out!" and
                    // is stored as E05.
                    if (errorMsg == "01" || errorMsg == "02" || errorMsg == "03" || errorMsg == "04")
                    {
                        errCode = "E" + errorMsg;
                    }
                    else
                    {
                        errCode = "E05";
                    }

                    DisplayText(Notice, errorMsg);
                    SetLableBackground(Result, System.Windows.Media.Colors.Salmon, "FAIL");
                    // FAIL outcomes are written as well. The next pass of the same barcode then
                    // finds this FAIL row and updates it instead of inserting a new one.
                    if (!SaveToDb("FAIL", errCode, ref errorMsg))
                    {
                        ShowMessageBox(errorMsg);
                        DisplayText(Notice, errorMsg);
                        SetLableBackground(Result, System.Windows.Media.Colors.Salmon, "NG");
                        break;
                    }
                    else
                    {
                        DisplayText(Notice, "DB Upload completed.");
                    }
                }

                string msg = "";
                int total = 0, pass = 0, fail = 0;
                // A count failure ends the loop even though this pass's row was already written.
                if (!GetLotTotalCount(ref total, ref pass, ref fail, ref msg))
                {
                    ShowMessageBox(msg);
                    break;
                }
                DisplayText(txtTotalCount, total.ToString());
                DisplayText(txtPassCount, pass.ToString());
                DisplayText(txtFailCount, fail.ToString());

                // Brief yield before the next scan dialog opens.
                Thread.Sleep(1);
            }

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
            delegate ()
            {
                Start.IsEnabled = true;
            }));
        }
        /// <summary>
        /// Marshals onto the UI thread and waits until the text is set, so DoWork's worker thread
        /// can call it.
        /// </summary>
        public void DisplayText(System.Windows.Controls.TextBox textbox, string msg)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
            delegate ()
            {
                textbox.Text = msg;
            }));
        }

        /// <summary>
        /// Returns whatever MessageBoxWindow.ShowDialog returns, and PlcStart uses a true result to
        /// stop repeating its warning. The message is also copied into Notice.
        /// </summary>
        public bool ShowMessageBox(string msg)
        {
            bool bResult = false;

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
            delegate ()
            {
                bResult = MessageBoxWindow.ShowDialog(msg);
            }));

            DisplayText(Notice, msg);
            return bResult;
        }

        /// <summary>
        /// Runs three COUNT queries over one connection for rows whose Lot_No is LotNo1st and whose
        /// Line_No is the configured line: all rows, PASS rows and FAIL rows. COUNT over the CASE
        /// skips the NULL the CASE gives for other rows. Each ref argument is written only after
        /// its query succeeds, so a failure part-way returns false and leaves the later counts at
        /// the caller's values.
        /// </summary>
        bool GetLotTotalCount(ref int total, ref int pass, ref int fail, ref string errorMsg)
        {
            // Port 1433 is fixed in the string. Host, user, password and database name come from
            // the values ReadDBInfo loaded.
            string connectionString = string.Format("server = {0},1433; uid = {1}; pwd = {2}; database = {3}", dbConf.IP, dbConf.UserID, dbConf.Pwd, dbConf.UWBDB); // PASSWARD = DB접속할 패스워드
            SqlConnection myconn = new SqlConnection();
            myconn.ConnectionString = connectionString;
            try
            {
                myconn.Open();
            }
            catch (Exception)
            {
                SetIconDbStatus(2);
                errorMsg = "Failed to open DB!";
                // The logged form of the connection string leaves out pwd.
                TorvoRix.Logger.Instance.Error("DB connecting error : " + string.Format("server = {0},1433; uid = {1}; database = {2}", dbConf.IP, dbConf.UserID, dbConf.UWBDB));
                return false;
            }

            if (myconn.State == ConnectionState.Open)
            {
                //전체 카운트
                SqlCommand sqlquery = new System.Data.SqlClient.SqlCommand();
                sqlquery.Connection = myconn;
                sqlquery.CommandText = "SELECT COUNT(CASE WHEN Lot_No = @lotNo and Line_No=@lineNo THEN 1 END) FROM Plate_Assy";
                // Null lot or line values are sent as empty strings and match only rows that store
                // an empty value.
                sqlquery.Parameters.AddWithValue("@lotNo", LotNo1st ?? "");
                sqlquery.Parameters.AddWithValue("@lineNo", config.LineNo ?? "");
                SetIconDbStatus(1);
                try
                {
                    using (SqlDataReader reader = sqlquery.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            total = reader.GetInt32(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorMsg = "Failed to get total count : " + ex.Message;
                    TorvoRix.Logger.Instance.Warn(errorMsg);
                    // The connection is not in a using block, so each failure path closes it
                    // itself before returning.
                    myconn.Close();
                    return false;
                }

                //pass 카운트
                System.Data.SqlClient.SqlCommand sqlquery1 = new System.Data.SqlClient.SqlCommand();
                sqlquery1.Connection = myconn;
                sqlquery1.CommandText = "SELECT COUNT(CASE WHEN Lot_No = @lotNo and Line_No=@lineNo and Result='PASS' THEN 1 END) FROM Plate_Assy";
                sqlquery1.Parameters.AddWithValue("@lotNo", LotNo1st ?? "");
                sqlquery1.Parameters.AddWithValue("@lineNo", config.LineNo ?? "");
                SetIconDbStatus(1);
                try
                {
                    using (SqlDataReader reader = sqlquery1.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            pass = reader.GetInt32(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorMsg = "Failed to get pass count : " + ex.Message;
                    TorvoRix.Logger.Instance.Warn(errorMsg);
                    myconn.Close();
                    return false;
                }

                //fail 카운트가져오기
                SqlCommand sqlquery2 = new System.Data.SqlClient.SqlCommand();
                sqlquery2.Connection = myconn;
                sqlquery2.CommandText = "SELECT COUNT(CASE WHEN Lot_No = @lotNo and  Line_No=@lineNo and Result='FAIL' THEN 1 END) FROM Plate_Assy";
                sqlquery2.Parameters.AddWithValue("@lotNo", LotNo1st ?? "");
                sqlquery2.Parameters.AddWithValue("@lineNo", config.LineNo ?? "");
                SetIconDbStatus(1);
                try
                {
                    using (SqlDataReader reader = sqlquery2.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            fail = reader.GetInt32(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorMsg = "Failed to get fail count : " + ex.Message;
                    TorvoRix.Logger.Instance.Warn(errorMsg);
                    myconn.Close();
                    return false;
                }

                myconn.Close();
            }

            return true;
        }

        /// <summary>
        /// Opens the serial port, then sends the startCmd byte once and the stopCmd byte three
        /// times, 100 ms apart, before asking the operator to press the switches. A -3 return means
        /// Connect left the port closed, and nothing else in the method runs.
        /// </summary>
        int PlcStart(ref string error)
        {
            serialComm.Connect(config.COMMPORT, config.Baudrate, 1000);
            if (!serialComm.IsOpen())
            {
                error = "COMM OPEN ERROR";
                return -3;
            }

            byte[] startCmd = { 0 };
            byte[] stopCmd = { 1 };
            serialComm.Send(startCmd, startCmd.Length);
            Thread.Sleep(100);
            serialComm.Send(stopCmd, stopCmd.Length);
            Thread.Sleep(100);
            serialComm.Send(stopCmd, stopCmd.Length);
            Thread.Sleep(100);
            serialComm.Send(stopCmd, stopCmd.Length);
            Thread.Sleep(100);
            DisplayText(Notice, "Push the two hand control switches.");

            int ret = 0;
            bool bReceived = false;
            // Starts as all 0xFF, so it cannot equal releasePkt before Receive has filled it.
            byte[] recvPkt = { 0xFF, 0xFF, 0xFF, 0xFF };
            byte[] releasePkt = { 0, 0, 0, 0 };
            byte BUTTON = 0x01;
            byte EMERGENCY = 0x02;
            byte BUMPERSENSOR = 0x03;
            byte BUMPERSENSOR2 = 0x04;

            int i = 0;
            // This counts polls, not milliseconds. Each pass sleeps at least 1 ms plus any time
            // Receive spends, so the real wait depends on Receive. Setting waitTime to 1500 inside
            // the loop stretches the same loop.
            int waitTime = 100;
            // Shared by the three error branches. Once any warning is acknowledged with true, no
            // further warning dialog appears in this call.
            bool bDisplayed = false;
            // Each received packet is checked in this order: a BUTTON byte marks the press, and
            // bReceived is never cleared afterwards. Next, a packet equal to releasePkt after a
            // press ends the cycle. Otherwise, after a press, the error bytes are checked.
            for (i = 0; i < waitTime; i++)
            {
                if (serialComm.Receive(recvPkt, recvPkt.Length) > 0)
                {
                    // The code may sit in any of the four bytes, so its position in the packet
                    // does not matter.
                    if (BUTTON == recvPkt[0] || BUTTON == recvPkt[1] || BUTTON == recvPkt[2] || BUTTON == recvPkt[3])
                    {
                        bReceived = true;
                        error = "01";

                        TorvoRix.Logger.Instance.Debug("PLC started.");
                        DisplayText(Notice, error);
                    }
                    // Checked before the error branches, so the release after a press always ends
                    // the call. ret 0 becomes 1 with error "ok", while an earlier -1 stays -1 and
                    // keeps its error code.
                    if (bReceived && releasePkt.SequenceEqual(recvPkt))
                    {
                        if (ret == 0)
                        {
                            ret = 1;
                            error = "ok";
                            TorvoRix.Logger.Instance.Info("ok");
                        }
                        else
                        {
                            TorvoRix.Logger.Instance.Info("ready ");
                        }

                        // Answers the release with the startCmd byte three times, 100 ms apart,
                        // before returning.
                        Thread.Sleep(100);
                        serialComm.Send(startCmd, startCmd.Length);
                        Thread.Sleep(100);
                        serialComm.Send(startCmd, startCmd.Length);
                        Thread.Sleep(100);
                        serialComm.Send(startCmd, startCmd.Length);
                        return ret;
                    }
                    else if (ret == -1 && releasePkt.SequenceEqual(recvPkt))
                    {
                        error = "ready";
                        TorvoRix.Logger.Instance.Warn("비상 해지 후 ready ");

                        Thread.Sleep(100);
                        serialComm.Send(startCmd, startCmd.Length);
                        Thread.Sleep(100);
                        serialComm.Send(startCmd, startCmd.Length);
                        Thread.Sleep(100);
                        serialComm.Send(startCmd, startCmd.Length);
                        return ret;
                    }
                    else if (bReceived)
                    {
                        // Each matching error byte overwrites ret and error, so the last check
                        // wins. A packet holding 02 and 04 shows the emergency dialog and ends
                        // with error "04". If the first dialog returned true, the 04 dialog is
                        // skipped.
                        if (EMERGENCY == recvPkt[0] || EMERGENCY == recvPkt[1] || EMERGENCY == recvPkt[2] || EMERGENCY == recvPkt[3])
                        {
                            ret = -1;
                            error = "02";

                            TorvoRix.Logger.Instance.Debug("PLC returned 02.");

                            if (!bDisplayed)
                            {
                                if (ShowMessageBox("Emergency stop!\r\nPlease clearing the error and restart."))
                                {
                                    bDisplayed = true;
                                }
                            }
                            // i is still below the old limit here, so raising it to 1500 lets the
                            // loop keep polling for the release after an error.
                            waitTime = 1500;
                        }

                        if (bReceived)
                        {
                            if (BUMPERSENSOR == recvPkt[0] || BUMPERSENSOR == recvPkt[1] || BUMPERSENSOR == recvPkt[2] || BUMPERSENSOR == recvPkt[3])
                            {
                                ret = -1;
                                error = "03";

                                TorvoRix.Logger.Instance.Debug("PLC returned 03.");

                                if (!bDisplayed)
                                {
                                    if (ShowMessageBox("Motion sensor detection!\r\nPlease clearing the error and restart."))
                                    {
                                        bDisplayed = true;
                                    }
                                }
                                waitTime = 1500;
                            }
                        }

                        if (bReceived)
                        {
                            if (BUMPERSENSOR2 == recvPkt[0] || BUMPERSENSOR2 == recvPkt[1] || BUMPERSENSOR2 == recvPkt[2] || BUMPERSENSOR2 == recvPkt[3])
                            {
                                ret = -1;
                                // E04
                                error = "04";

                                TorvoRix.Logger.Instance.Debug("PLC returned 04.");

                                if (!bDisplayed)
                                {
                                    if (ShowMessageBox("Plate is empty!\r\nPlease clearing the error and restart."))
                                    {
                                        bDisplayed = true;
                                    }
                                }
                                waitTime = 1500;
                            }
                        }
                    }
                }

                Thread.Sleep(1);
            }

            // A run that saw an error but no release replaces its 02, 03 or 04 code with "time
            // out!". A run with only a press keeps "01", and one with no press keeps the caller's
            // empty string.
            if (ret == -1)
            {
                error = "time out!";
            }

            serialComm.Close();

            TorvoRix.Logger.Instance.Debug("PlcStart return " + ret);
            return ret;
        }

        /// <summary>
        /// Handles the left plate, then the right plate when RightUse is set. For each one it looks
        /// for a FAIL row with the same DataMatrix barcode. With none it inserts, and with one it
        /// updates, so a plate that failed before has that row overwritten instead of gaining a
        /// second row. The return value comes from the left plate's write alone, and a failed right
        /// write is only logged.
        /// </summary>
        public bool SaveToDb(string result, string errCode, ref string errorMsg)
        {
            bool ret = false;

            string connectionString = string.Format("server = {0},1433; uid = {1}; pwd = {2}; database = {3}", dbConf.IP, dbConf.UserID, dbConf.Pwd, dbConf.UWBDB); // PASSWARD = DB접속할 패스워드
            SqlConnection sqlConnection = new SqlConnection();
            sqlConnection.ConnectionString = connectionString;
            try
            {
                sqlConnection.Open();
            }
            catch (Exception)
            {
                SetIconDbStatus(2);
                errorMsg = "Failed to open DB!";
                TorvoRix.Logger.Instance.Error("DB connecting error : " + string.Format("server = {0},1433; uid = {1}; database = {2}", dbConf.IP, dbConf.UserID, dbConf.UWBDB));
                return false;
            }

            // Insert or Update
            bool bRow = false;
            if (sqlConnection.State == ConnectionState.Open)
            {
                SetIconDbStatus(1);

                SqlCommand sqlquery = new System.Data.SqlClient.SqlCommand();
                sqlquery.Connection = sqlConnection;
                sqlquery.CommandText = "select * from Plate_Assy where Barcode = @param1 and Result='FAIL'";
                sqlquery.Parameters.AddWithValue("@param1", scannedLeft.DataMatrix);
                // If the lookup throws, bRow stays false and the code goes on to insert as if no
                // FAIL row existed.
                try
                {
                    using (SqlDataReader reader = sqlquery.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            bRow = true;
                        }
                    }

                }
                catch (Exception ex)
                {
                    errorMsg = "Failed to get data from DB. \r\nPlease check DB table or fields. " + ex.Message;
                    TorvoRix.Logger.Instance.Error("DB execute error : " + sqlquery.CommandText);
                }
                if (bRow == false)
                {
                    TorvoRix.Logger.Instance.Debug("insert left barcode ... ");
                    // ret becomes true only here or in the update branch below, both for the left
                    // plate.
                    if (InsertDb(sqlConnection, scannedLeft, strJigLeft, result, errCode, ref errorMsg))
                    {
                        ret = true;
                    }
                    else
                    {
                        TorvoRix.Logger.Instance.Error(errorMsg);
                    }
                }
                else
                {
                    TorvoRix.Logger.Instance.Debug("update left data ... ");

                    if (UpdateDb(sqlConnection, scannedLeft, strJigLeft, result, errCode, ref errorMsg))
                    {
                        ret = true;
                    }
                    else
                    {
                        TorvoRix.Logger.Instance.Error(errorMsg);
                    }
                }

                if (RightUse)
                {
                    // Reset so that the left lookup's result does not carry over into the right
                    // plate's decision.
                    bRow = false;

                    SqlCommand sqlquery2 = new System.Data.SqlClient.SqlCommand();
                    sqlquery2.Connection = sqlConnection;
                    sqlquery2.CommandText = "select * from Plate_Assy where Barcode = @param1 and Result='FAIL'";
                    sqlquery2.Parameters.AddWithValue("@param1", scannedRight.DataMatrix);
                    try
                    {
                        using (SqlDataReader reader = sqlquery2.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                bRow = true;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        errorMsg = "Failed to get data from DB. \r\nPlease check DB table or fields. " + ex.Message;
                        TorvoRix.Logger.Instance.Error("DB execute error : " + sqlquery2.CommandText);
                    }

                    if (bRow == false)
                    {
                        TorvoRix.Logger.Instance.Debug("insert right data ... ");
                        // The right write's outcome goes only to the log; it never changes ret.
                        if (InsertDb(sqlConnection, scannedRight, strJigRight, result, errCode, ref errorMsg))
                        {
                        }
                        else
                        {
                            TorvoRix.Logger.Instance.Error(errorMsg);
                        }
                    }
                    else
                    {
                        TorvoRix.Logger.Instance.Debug("update right data ... ");

                        if (UpdateDb(sqlConnection, scannedRight, strJigRight, result, errCode, ref errorMsg))
                        {
                        }
                        else
                        {
                            TorvoRix.Logger.Instance.Error(errorMsg);
                        }
                    }
                }

                sqlConnection.Close();
            }            

            return ret;
        }

        /// <summary>
        /// Inserts one row with the worker ID, the current local time as text, the configured line
        /// and the plate's label fields. Success means exactly one affected row. Any other count
        /// makes it reopen a closed connection and run the same command up to three more times, and
        /// a dialog appears when the last try also misses. An exception stops the retries and
        /// returns false.
        /// </summary>
        bool InsertDb(SqlConnection sqlConnection, ModelInfo modelInfo, string jigNo, string plate_result, string errCode, ref string errorMsg)
        {
            bool ret = false;

            SqlCommand sqlquery = new System.Data.SqlClient.SqlCommand();
            sqlquery.Connection = sqlConnection;
            sqlquery.CommandText = "insert into Plate_Assy(Maker,Worker,Production_Date,Line_No, Lot_No, Product_Type, Model_No, Process_Label, Barcode,Result, Error_Code, Model, JIG_NO) values (@param1,@param2,@param3, @param4, @param5, @param6, @param7, @param8, @param9,@param10,@param11, @param12,@param13)";
            // Maker is a fixed constant, the same value UpdateDb writes.
            sqlquery.Parameters.AddWithValue("@param1", "PRITEVIK");
            sqlquery.Parameters.AddWithValue("@param2", loginInfo.ID);
            // The time is sent as text. The en-US culture fixes the ':' time separator whatever
            // the machine's regional settings are, so five past two in the afternoon is written
            // with hour 14 in 24-hour form.
            sqlquery.Parameters.AddWithValue("@param3", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
            sqlquery.Parameters.AddWithValue("@param4", config.LineNo);
            sqlquery.Parameters.AddWithValue("@param5", modelInfo.LotNo);
            sqlquery.Parameters.AddWithValue("@param6", modelInfo.ProductType);
            sqlquery.Parameters.AddWithValue("@param7", modelInfo.ModelNo);
            sqlquery.Parameters.AddWithValue("@param8", modelInfo.ProcessLabel);
            sqlquery.Parameters.AddWithValue("@param9", modelInfo.DataMatrix);
            sqlquery.Parameters.AddWithValue("@param10", plate_result);
            sqlquery.Parameters.AddWithValue("@param11", errCode);
            sqlquery.Parameters.AddWithValue("@param12", modelInfo.CarModel);
            sqlquery.Parameters.AddWithValue("@param13", jigNo);

            TorvoRix.Logger.Instance.Debug("@param5 Lot_No : " + modelInfo.LotNo); 
            TorvoRix.Logger.Instance.Debug("@param6 product type :" + modelInfo.ProductType);
            TorvoRix.Logger.Instance.Debug("@param7 model no : " + modelInfo.ModelNo);
            TorvoRix.Logger.Instance.Debug("@param8 process label : " + modelInfo.ProcessLabel);
            TorvoRix.Logger.Instance.Debug("@param9 datamatrix : " + modelInfo.DataMatrix);
            TorvoRix.Logger.Instance.Debug("@param10 result : " + plate_result);
            TorvoRix.Logger.Instance.Debug("@param11 error code : " + errCode);
            TorvoRix.Logger.Instance.Debug("@param12 car model : " + modelInfo.CarModel);
            TorvoRix.Logger.Instance.Debug("@param13 jig no : " + jigNo);
            if (sqlConnection.State == ConnectionState.Open)
            {
                SetIconDbStatus(1);
                try
                {
                    // ExecuteNonQuery returns the number of rows the insert affected, which is
                    // normally 1.
                    int affected = sqlquery.ExecuteNonQuery();
                    if(affected == 1)
                    {
                        ret = true;
                        TorvoRix.Logger.Instance.Info("DB에 저장 성공");
                    }
                    else
                    {
                        TorvoRix.Logger.Instance.Warn("execute returned " + affected);

                        TorvoRix.Logger.Instance.Info("DB 저장 재시도 ...1");
                        // Reopens only if the shared connection dropped. The command still points
                        // at the same connection object, so no rebinding is needed.
                        if (sqlquery.Connection.State != ConnectionState.Open)
                        {
                            TorvoRix.Logger.Instance.Info("DB를 재연결합니다.");
                            sqlConnection.Open();
                        }
                        affected = sqlquery.ExecuteNonQuery();
                        TorvoRix.Logger.Instance.Info("DB 저장 재시도 결과 : " + affected);
                        if (affected == 1)
                        {
                            ret = true;
                        }
                        else
                        {
                            TorvoRix.Logger.Instance.Info("DB 저장 재시도 ...2");
                            TorvoRix.Logger.Instance.Warn("execute returned " + affected);

                            if (sqlquery.Connection.State != ConnectionState.Open)
                            {
                                TorvoRix.Logger.Instance.Info("DB를 재연결합니다.");
                                sqlConnection.Open();
                            }
                            affected = sqlquery.ExecuteNonQuery();
                            TorvoRix.Logger.Instance.Info("DB 저장 재시도 결과 : " + affected);
                            if (affected == 1)
                            {
                                ret = true;
                            }
                            else
                            {
                                TorvoRix.Logger.Instance.Info("DB 저장 재시도 ...3");
                                TorvoRix.Logger.Instance.Warn("execute returned " + affected);

                                if (sqlquery.Connection.State != ConnectionState.Open)
                                {
                                    TorvoRix.Logger.Instance.Info("DB를 재연결합니다.");
                                    sqlConnection.Open();
                                }
                                affected = sqlquery.ExecuteNonQuery();
                                TorvoRix.Logger.Instance.Info("DB 저장 재시도 결과 : " + affected);
                                if (affected == 1)
                                {
                                    ret = true;
                                }
                                else
                                {
                                    MessageBoxWindow.ShowDialog("D/B Uploading is failed!");
                                    ret = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // errorMsg is set only on this path. A run that uses up every retry without an
                    // exception returns false and leaves errorMsg as the caller passed it.
                    errorMsg = "Failed to get data from DB. \r\nPlease check DB table or fields. " + ex.Message;
                    TorvoRix.Logger.Instance.Error("DB execute error : " + sqlquery.CommandText);
                }
            }

            return ret;
        }

        /// <summary>
        /// Inside a transaction on the passed connection, rewrites every column of all rows whose
        /// Barcode equals the plate's DataMatrix, including Barcode itself with the same value.
        /// Success means the command ran and committed, whatever number of rows it touched.
        /// </summary>
        bool UpdateDb(SqlConnection sqlConnection, ModelInfo modelInfo, string jigNo, string plate_result, string errCode, ref string errorMsg)
        {
            bool ret = false;

            var transaction = sqlConnection.BeginTransaction();

            // 2. Assign transaction object for a pending local transaction  
            SqlCommand sqlquery = new System.Data.SqlClient.SqlCommand();
            sqlquery.Connection = sqlConnection;
            sqlquery.Transaction = transaction;
            sqlquery.CommandText = "update Plate_Assy set Maker=@param1,Worker=@param2,Production_Date=@param3,Line_No=@param4, Lot_No=@param5, Product_Type=@param6, Model_No=@param7, Process_Label=@param8, Barcode=@param9,Result=@param10, Error_Code=@param11, Model=@param12, JIG_NO=@param13 where Barcode = @param14";
            sqlquery.Parameters.AddWithValue("@param1", "PRITEVIK");
            sqlquery.Parameters.AddWithValue("@param2", loginInfo.ID);
            sqlquery.Parameters.AddWithValue("@param3", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
            sqlquery.Parameters.AddWithValue("@param4", config.LineNo);
            sqlquery.Parameters.AddWithValue("@param5", modelInfo.LotNo);
            sqlquery.Parameters.AddWithValue("@param6", modelInfo.ProductType);
            sqlquery.Parameters.AddWithValue("@param7", modelInfo.ModelNo);
            sqlquery.Parameters.AddWithValue("@param8", modelInfo.ProcessLabel);
            sqlquery.Parameters.AddWithValue("@param9", modelInfo.DataMatrix);
            sqlquery.Parameters.AddWithValue("@param10", plate_result);
            sqlquery.Parameters.AddWithValue("@param11", errCode);
            sqlquery.Parameters.AddWithValue("@param12", modelInfo.CarModel);
            sqlquery.Parameters.AddWithValue("@param13", jigNo);
            sqlquery.Parameters.AddWithValue("@param14", modelInfo.DataMatrix);

            // 4. Execute Query  
            try
            {
                sqlquery.ExecuteNonQuery();
                // Commit runs only after the command returns. An exception from either call goes
                // to the rollback below.
                transaction.Commit();
                TorvoRix.Logger.Instance.Debug("Updated successfully.");
                ret = true;
            }
            catch (Exception ex)
            {
                // 3.1. Attempt to roll back the transaction. A dropped link makes the rollback
                // throw as well; that is logged so the failure still returns false.
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    TorvoRix.Logger.Instance.Debug("Rollback failed : " + ex2.Message);
                }
                errorMsg = "Failed to update Plate_Assy! : " + ex.Message;
                TorvoRix.Logger.Instance.Debug(errorMsg);
            }

            return ret;
        }

        /// <summary>
        /// Reuses the cached field connection while it is open. Otherwise it replaces the field
        /// with a new connection to DbName and returns whether Open succeeded. A failed open leaves
        /// the unopened connection in the field, so the next call builds and tries a fresh one.
        /// </summary>
        bool IsOpenedDBConnection()
        {
            if (sqlConnection != null && sqlConnection.State == ConnectionState.Open) return true;

            string connectionString = string.Format("server = {0},1433; uid = {1}; pwd = {2}; database = {3}", dbConf.IP, dbConf.UserID, dbConf.Pwd, DbName); // PASSWARD = DB접속할 패스워드            

            sqlConnection = new SqlConnection(connectionString);
            try
            {
                sqlConnection.Open();
            }
            catch (Exception ex)
            {
                TorvoRix.Logger.Instance.Error("failed to open DB! : " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Values 0, 1 and 2 select the gray, green and red resource images, and any other value
        /// leaves the image unchanged. Each image is turned into a Bitmap, saved as PNG into a
        /// memory stream and decoded into a BitmapFrame for the WPF Image. In this file, 1 is set
        /// whenever a query is about to run and 2 when opening a connection throws.
        /// </summary>
        public void SetIconDbStatus(int status)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
            delegate ()
            {
                switch (status)
                {
                    case 0:
                        using (Bitmap bitmap = Properties.Resources.gray.ToBitmap())
                        {
                            var ms = new System.IO.MemoryStream();

                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            var bitmapFrame = BitmapFrame.Create(ms);
                            ImgDBStatus.Source = bitmapFrame;
                        }
                        break;
                    case 1:
                        using (Bitmap bitmap = Properties.Resources.green.ToBitmap())
                        {
                            var ms = new System.IO.MemoryStream();

                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            var bitmapFrame = BitmapFrame.Create(ms);
                            ImgDBStatus.Source = bitmapFrame;
                        }
                        break;
                    case 2:
                        using (Bitmap bitmap = Properties.Resources.red.ToBitmap())
                        {
                            var ms = new System.IO.MemoryStream();

                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            var bitmapFrame = BitmapFrame.Create(ms);
                            ImgDBStatus.Source = bitmapFrame;
                        }
                        break;
                }
            }));
        }

        /// <summary>
        /// Opens the option form only after the password window reports success, then reloads
        /// Config.xml so the changes take effect. Only the config is reloaded; DB and ID settings
        /// keep their startup values. A failed reload shows its own dialog and leaves the previous
        /// config object in place.
        /// </summary>
        private void Option_Click(object sender, RoutedEventArgs e)
        {
            PasswordWindow passwordWindow = new PasswordWindow();
            passwordWindow.Owner = this;
            passwordWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            passwordWindow.ShowDialog();
            if (passwordWindow.bSuccess)
            {
                var optionForm = new OptionForm(this);
                optionForm.Owner = this;
                optionForm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                optionForm.ShowDialog();

                this.ReadConfig();
            }
        }

        /// <summary>
        /// Reads and writes Start directly without Invoke, so it has to be called on the UI thread,
        /// as Window_ContentRendered does.
        /// </summary>
        public void SetActivate(bool bAct)
        {
            bActivated = bAct;

            if (bActivated)
            {
                this.Start.IsEnabled = true;
            }
            else
            {
                this.Start.IsEnabled = false;
            }
        }

        /// <summary>
        /// Marshals onto the UI thread and waits, so the label's color and text both change before
        /// DoWork moves on.
        /// </summary>
        private void SetLableBackground(System.Windows.Controls.Label component, System.Windows.Media.Color color, string text)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                component.Background = new SolidColorBrush(color);
                component.Content = text;
            }));
        }

        /// <summary>
        /// Deserializes Config.xml into config. On a missing file or any read error it shows its
        /// own dialog and returns false, and Window_Loaded then shows a second dialog and exits.
        /// config is replaced only when deserialization succeeds.
        /// </summary>
        public bool ReadConfig()
        {
            if (System.IO.File.Exists(ConfigFile))
            {                
                try
                {
                    using (var reader = new System.IO.StreamReader(ConfigFile))
                    {
                        var serializer = new XmlSerializer(typeof(Config));
                        config = (Config)serializer.Deserialize(reader);
                    }
                }
                catch (Exception)
                {
                    MessageBoxWindow.ShowDialog("Failed to read config.");
                    return false;
                }
            }
            else
            {
                MessageBoxWindow.ShowDialog("Config file could not be found!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires Addr, User and Pwd under the DBInfo root. LaserMarkingDB and UWBDB fall back to
        /// built-in names when absent. A missing file, root or required element returns false
        /// without logging; only load and parse exceptions are logged.
        /// </summary>
        public bool ReadDBInfo()
        {
            if (System.IO.File.Exists(dbInfoFile))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities named in the
                // file.
                doc.XmlResolver = null;
                try
                {
                    doc.Load(dbInfoFile);
                    XmlNode root = doc.SelectSingleNode("/DBInfo");
                    if (root != null)
                    {
                        if (root["Addr"] == null || root["User"] == null || root["Pwd"] == null)
                        {
                            return false;
                        }

                        dbConf.IP = root["Addr"].InnerText;
                        dbConf.UserID = root["User"].InnerText;
                        dbConf.Pwd = root["Pwd"].InnerText;
                        dbConf.LaserMarkingDB = root["LaserMarkingDB"] != null ? root["LaserMarkingDB"].InnerText : "DB_Assy_Laser_Marking";
                        dbConf.UWBDB = root["UWBDB"] != null ? root["UWBDB"].InnerText : "DB_Renritec_DK2.0_UWB";                        

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("MainWindow:ReadDBInfo : " + ex.Message + " ---" + dbInfoFile);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads the worker ID and the Option password from Id.xml. Returns false for a missing
        /// file or a parse error.
        /// </summary>
        public bool ReadLoginInfo()
        {
            if (System.IO.File.Exists(IDInfoFile))
            {
                try
                {
                    using (var reader = new System.IO.StreamReader(IDInfoFile))
                    {
                        var serializer = new XmlSerializer(typeof(LoginInfo));
                        loginInfo = (LoginInfo)serializer.Deserialize(reader);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("MainWindow:ReadLoginInfo : " + ex.Message + " ---" + IDInfoFile);
                }
            }

            return false;
        }

        /// <summary>
        /// Shows whichever caption button fits the new state: Restore while maximized, Maximize
        /// otherwise.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.RestoreWindow.Visibility = Visibility.Visible;
                this.MaximizeWindow.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.RestoreWindow.Visibility = Visibility.Collapsed;
                this.MaximizeWindow.Visibility = Visibility.Visible;
            }
        }

        private void CommandBinding_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // The caption commands are always enabled.
            e.CanExecute = true;
        }
        private void CommandBinding_Minimize(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Maximize(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Restore(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Close(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Goes through SystemCommands, so the window's normal closing sequence runs.
            SystemCommands.CloseWindow(this);
        }
    }
}
