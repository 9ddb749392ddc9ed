/*
 * Shows a live log of device events from docking stations, stores those events in the SQLite file
 * log.db, and lets the user switch three per-station options and rearrange the log grid's columns.
 * The constructor subscribes to the AsynchronousSocketListener's three events and starts it on a
 * background thread. Each handler moves its work onto the UI thread with BeginInvoke. An incoming
 * JSON message becomes a grid row when it belongs to the selected station, and it is also passed
 * to ExeSqlite for storage. Selecting a station reloads its rows newer than savePK and mirrors the
 * listener's per-station state into the checkboxes. Column order and visibility are read from
 * ColumnSetings.xml at load and written back at closing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Data;
using System.Data.SQLite;


namespace OutlookExpanderStyle
{
    /// <summary>
    /// Docking station log window
    /// </summary>
    public partial class Window1 : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Highest LogInfo primary key found at startup, or -1 when the table has no rows.
        /// ListBox_SelectionChanged shows only rows above it, so the grid holds entries logged
        /// after this window opened. For example, if the last pk was 120, only rows 121 and up
        /// appear.
        /// </summary>
        private int savePK = -1;
        /// <summary>
        /// Shared by the listen thread, the event handlers and the checkbox handlers. Its socket_ht
        /// table maps a station name to that station's StateObject.
        /// </summary>
        private AsynchronousSocketListener listener = new AsynchronousSocketListener();

        /// <summary>
        /// Initializes the window
        /// </summary>
        public Window1()
        {
      
            // A second copy of this process closes its window and returns before
            // InitializeComponent. The listener is then never started and no controls are touched.
            if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                Close();
                return;
            }

            // Load_DockID must come after InitializeComponent because it fills the Select_Item
            // list created by the XAML.
            InitializeComponent();
            this.WindowState = WindowState.Maximized;
            Load_DockID();

            // The listener raises these events on its own threads. Each handler therefore queues
            // its UI work through the Dispatcher.
            listener.LogIncoming += new AsynchronousSocketListener.LogIncomingEventHandler(Listener_LogIncoming);
            listener.DockingStationModelAdded += new AsynchronousSocketListener.DockingStationModelAddedEventHandler(Listener_DockingStationModelAdded);
            listener.DockingCheckBoxStatus += new AsynchronousSocketListener.DockingCheckBoxStatusEventHandler(DockingCheckBoxStatusChange);
            // A background thread does not keep the process alive after the window closes.
            Thread listenthread = new Thread(Listen);
            listenthread.IsBackground = true;
            listenthread.Start();

            // These commands are the targets of the column header context menus. They must exist
            // before the menus bind to them through DataContext.
            AddGridViewColumnCommand = new RelayCommand<object>(AddGridViewColumn);
            RemoveGridViewColumnCommand = new RelayCommand<string>(RemoveGridViewColumn);

            // A ContextMenu is not part of the window's visual tree. Each menu therefore gets its
            // header as placement target, the window as DataContext so it can bind to
            // HiddenGridViewColumns and the commands, and the window's name scope so that
            // ElementName lookups inside it resolve. The same three steps repeat for every column
            // header below.
            DockNameContextMenu.PlacementTarget = DockNameGridViewColumnHeader;
            DockNameContextMenu.DataContext = this;
            NameScope.SetNameScope(DockNameContextMenu, NameScope.GetNameScope(this));

            MacAddrContextMenu.PlacementTarget = MacAddrGridViewColumnHeader;
            MacAddrContextMenu.DataContext = this;
            NameScope.SetNameScope(MacAddrContextMenu, NameScope.GetNameScope(this));

            UserNameContextMenu.PlacementTarget = UserNameGridViewColumnHeader;
            UserNameContextMenu.DataContext = this;
            NameScope.SetNameScope(UserNameContextMenu, NameScope.GetNameScope(this));

            ConnectedContextMenu.PlacementTarget = ConnectedGridViewColumnHeader;
            ConnectedContextMenu.DataContext = this;
            NameScope.SetNameScope(ConnectedContextMenu, NameScope.GetNameScope(this));

            TypeContextMenu.PlacementTarget = TypeGridViewColumnHeader;
            TypeContextMenu.DataContext = this;
            NameScope.SetNameScope(TypeContextMenu, NameScope.GetNameScope(this));

            DescriptionContextMenu.PlacementTarget = DescriptionGridViewColumnHeader;
            DescriptionContextMenu.DataContext = this;
            NameScope.SetNameScope(DescriptionContextMenu, NameScope.GetNameScope(this));

            DeviceTypeContextMenu.PlacementTarget = DeviceTypeGridViewColumnHeader;
            DeviceTypeContextMenu.DataContext = this;
            NameScope.SetNameScope(DeviceTypeContextMenu, NameScope.GetNameScope(this));

            DeviceInfoContextMenu.PlacementTarget = DeviceInfoGridViewColumnHeader;
            DeviceInfoContextMenu.DataContext = this;
            NameScope.SetNameScope(DeviceInfoContextMenu, NameScope.GetNameScope(this));

            PortContextMenu.PlacementTarget = PortGridViewColumnHeader;
            PortContextMenu.DataContext = this;
            NameScope.SetNameScope(PortContextMenu, NameScope.GetNameScope(this));

            VidContextMenu.PlacementTarget = VidGridViewColumnHeader;
            VidContextMenu.DataContext = this;
            NameScope.SetNameScope(VidContextMenu, NameScope.GetNameScope(this));

            PidContextMenu.PlacementTarget = PidGridViewColumnHeader;
            PidContextMenu.DataContext = this;
            NameScope.SetNameScope(PidContextMenu, NameScope.GetNameScope(this));

            ManufacturerContextMenu.PlacementTarget = ManufacturerGridViewColumnHeader;
            ManufacturerContextMenu.DataContext = this;
            NameScope.SetNameScope(ManufacturerContextMenu, NameScope.GetNameScope(this));

            DistinctIdContextMenu.PlacementTarget = DistinctIdGridViewColumnHeader;
            DistinctIdContextMenu.DataContext = this;
            NameScope.SetNameScope(DistinctIdContextMenu, NameScope.GetNameScope(this));

            TimeStampContextMenu.PlacementTarget = TimeStampGridViewColumnHeader;
            TimeStampContextMenu.DataContext = this;
            NameScope.SetNameScope(TimeStampContextMenu, NameScope.GetNameScope(this));
        }

        /// <summary>
        /// Runs once from the constructor. It records the current highest LogInfo key in savePK and
        /// lists every stored station name.
        /// </summary>
        public void Load_DockID()
        {

            // The relative path is resolved against the process's working directory. Every method
            // in the window opens its own connection to the same file.
            string dataSource = "log.db";
            using (SQLiteConnection conn = new SQLiteConnection("data source=" + dataSource))
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();


                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {

                        cmd.Connection = conn;
                        // Descending order with limit 1 returns the largest pk. On an empty table
                        // Read is false and savePK stays -1.
                        cmd.CommandText = "SELECT pk FROM LogInfo order by pk desc limit 1";
                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {

                            // check if there is any row find
                            if (dataReader.Read())
                            {
                                savePK = dataReader.GetInt32(0);
                            }

                        }
                    }

                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {

                        cmd.Connection = conn;
                        // Reads each DisplayName row by position: column 0 is the integer key and
                        // column 1 the station name. The same layout is assumed by
                        // ListBox_SelectionChanged, ExeSqlite and Button_Click.
                        cmd.CommandText = "SELECT * FROM DisplayName";
                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {

                            // check if there is any row find
                            while (dataReader.Read())
                            {
                                // A ListBoxItem's Content holds the station name. The handlers
                                // compare it with the names that arrive from the listener.
                                ListBoxItem item = new ListBoxItem();

                                var name = dataReader.GetString(1);

                                //adding value to ListBox  
                                item.Content = name;
                                Select_Item.Items.Add(item);

                            }

                        }
                    }

                    conn.Close();
                }
            }

            // Selecting the first entry gives the handlers that cast SelectedItem an item to read.
            // When the table is empty, nothing is selected.
            if (Select_Item.Items.Count > 0)
            {
                Select_Item.SelectedIndex = 0;
            }

        }

        /// <summary>
        /// Accepts only input that, once trimmed, starts and ends with matching braces or brackets
        /// and also parses with JToken.Parse. Any exception during parsing yields false, so for
        /// example "{abc}" returns false while "  {}  " returns true.
        /// </summary>
        private static Boolean IsValidJson(String strInput)
        {
            strInput = strInput.Trim();
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object  
                (strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array  
            {
                try
                {
                    Newtonsoft.Json.Linq.JToken.Parse(strInput);
                    return true;
                }
                catch (JsonReaderException) //some exception
                {
                    return false;
                }
                catch (Exception) //some other exception
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a single-quoted SQL string literal by doubling each embedded quote; null becomes
        /// the empty literal ''. For example, it's becomes 'it''s'. ExeSqlite splices these
        /// literals straight into its INSERT text.
        /// </summary>
        private static string SqlText(string text)
        {
            return "'" + (text == null ? "" : text.Replace("'", "''")) + "'";
        }

        /// <summary>
        /// Runs on the background thread from the constructor. The actual listening is done by
        /// StartListening on the shared listener.
        /// </summary>
        public void Listen()
        {


            IPEndPoint serverEP = new IPEndPoint(IPAddress.Any, 9999);

            // Create a TCP/IP socket.    
            Socket listener = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);
            this.listener.StartListening();


        }
        /// <summary>
        /// Appends a newly reported station name to the list on the UI thread. If nothing is
        /// selected yet, the first entry is selected, so a list that was empty ends up pointing at
        /// the new station.
        /// </summary>
        void Listener_DockingStationModelAdded(object sender, AsynchronousSocketListener.DockingStationModelAddedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate ()
            {

                //adding value to ListBox  
                ListBoxItem item = new ListBoxItem();
                string computerName = e.ModelName;
                item.Content = computerName;
                Select_Item.Items.Add(item);

                if (Select_Item.SelectedIndex == -1)
                {
                    Select_Item.SelectedIndex = 0;
                }


            }));
        }

        /// <summary>
        /// Handles the listener's checkbox-status event. The three toggles are reset only when the
        /// event's Name matches the station shown in the list.
        /// </summary>
        void DockingCheckBoxStatusChange(object sender, AsynchronousSocketListener.DockingCheckBoxStatusEventArgs e)
        {


            // Marshal the data to the UI thread by calling Dispatcher.Invoke or Dispatcher.BeginInvoke
            // depending on whether it needs to execute synchronously or not.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate ()
            {
                // Casting SelectedItem assumes a station is selected when this runs.
                Console.WriteLine("DockingCheckBoxStatusChange------------------");

                // e.Name is compared with the selected computer name. Only a match for the
                // visible station enables the toggles, and they start unchecked.
                if (((ListBoxItem)Select_Item.SelectedItem).Content.ToString() == e.Name)
                {
                    Wifi_AS_CheckBox.IsEnabled = true;
                    Mac_AP_CheckBox.IsEnabled = true;
                    Log_CheckBox.IsEnabled = true;


                    Wifi_AS_CheckBox.IsChecked = false;
                    Mac_AP_CheckBox.IsChecked = false;
                    Log_CheckBox.IsChecked = false;


                }

            }));

        }

        /// <summary>
        /// Console output happens on the listener's thread; everything else runs later on the UI
        /// thread.
        /// </summary>
        void Listener_LogIncoming(object sender, AsynchronousSocketListener.LogIncomingEventArgs e)
        {


            // Marshal the data to the UI thread by calling Dispatcher.Invoke or Dispatcher.BeginInvoke
            // depending on whether it needs to execute synchronously or not.
            Console.WriteLine("In Listener_LogIncoming");
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate ()
            {

                // A payload that passes IsValidJson is treated as a log record. Otherwise only an
                // empty payload for the selected station is acted on, in the else branch below.
                if (IsValidJson(e.Content))
                {

                    JObject parsedJson = JObject.Parse(e.Content);


                    // Missing keys cast to null strings, which SqlText later stores as ''.
                    string Computer_Name = (string)parsedJson["Computer_Name"];

                    string User_Name = (string)parsedJson["User_Name"];

                    //Unique dock name
                    string uniqueDockName = (string)parsedJson["Unique_Dock_Name"];

                    //Split the unique dock name into dock name and MAC address
                    string[] dockNameParts = uniqueDockName.Split('-');

                    //Type
                    string type = (string)parsedJson["Type"];
                    //Device_Type
                    string device_Type = (string)parsedJson["Device_Type"];
                    //Connected
                    string connected = (string)parsedJson["Connected"];
                    //Description
                    string desc = (string)parsedJson["Description"];
                    //Device_Info
                    string device_Info = (string)parsedJson["Device_Info"];
                    //Port
                    string port = (string)parsedJson["Port"];
                    //VID
                    string vid = (string)parsedJson["VID"];
                    //PID
                    string pid = (string)parsedJson["PID"];
                    //Manufacturer
                    string manufacturer = (string)parsedJson["Manufacturer"];
                    //Distinct_ID
                    string distinct_ID = (string)parsedJson["Distinct_ID"];
                    //Time_Stamp
                    string time_Stamp = (string)parsedJson["Time_Stamp"];

                    // Maps the flag to display text. "1" gives Connected. Any other value gives
                    // Disconnected when Port is not the empty string (a null Port also counts as
                    // not empty). Otherwise the text is blank. For example, Connected "0" with
                    // Port "USB1" gives Disconnected. The mapped text, not the raw flag, is what
                    // gets stored.
                    if (connected == "1")
                    {
                        connected = "Connected";
                    }
                    else if (port != "")
                    {
                        connected = "Disconnected";
                    }
                    else
                    {
                        connected = "";
                    }

                    // Only records for the station currently selected reach the grid. Records for
                    // other stations are still stored and appear when that station is selected.
                    if (((ListBoxItem)Select_Item.SelectedItem).Content.ToString() == Computer_Name)
                    {
                        // Keeps the indexing below in range when the dock name lacks exactly one
                        // dash.
                        if (dockNameParts.Length != 2)
                        {
                            dockNameParts = new string[2];
                            dockNameParts[0] = String.Empty;
                            dockNameParts[1] = String.Empty;
                        }

                        // Inserting at index 0 keeps the newest record at the top of the grid.
                        LogInfo_Data.Items.Insert(0, new LogInfo { UserName = User_Name, DockName = dockNameParts[0], MAC_ADDR = dockNameParts[1], Type = type, Device_Type = device_Type, Connected = connected, Description = desc, Device_Info = device_Info, Port = port, Vid = vid, Pid = pid, Manufacturer = manufacturer, Distinct_ID = distinct_ID, Time_Stamp = time_Stamp });

                    }
                    //Insert to slqite
                    ExeSqlite(Computer_Name, SqlText(uniqueDockName) + "," + SqlText(connected) + "," + SqlText(type) + "," + SqlText(device_Type) + "," + SqlText(desc) + "," + SqlText(device_Info) + "," + SqlText(port) + "," + SqlText(vid) + "," + SqlText(pid) + "," + SqlText(distinct_ID) + "," + SqlText(manufacturer) + "," + SqlText(time_Stamp) + "," + SqlText(User_Name));


                }
                else if (e.Content == "" && ((ListBoxItem)Select_Item.SelectedItem).Content.ToString() == e.Name)
                {
                    // An empty payload for the selected station disables and clears all three
                    // toggles. DockingCheckBoxStatusChange turns them back on.
                    Wifi_AS_CheckBox.IsEnabled = false;
                    Mac_AP_CheckBox.IsEnabled = false;
                    Log_CheckBox.IsEnabled = false;


                    Wifi_AS_CheckBox.IsChecked = false;
                    Mac_AP_CheckBox.IsChecked = false;
                    Log_CheckBox.IsChecked = false;


                }

            }));

        }

        /// <summary>
        /// Rebuilds the grid and the toggles for the newly selected station. The toggles come from
        /// the listener's live state, and the rows come from log.db.
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {


            // The grid is cleared first so rows from the previously selected station never mix
            // with the new one.
            LogInfo_Data.Items.Clear();

            ListBoxItem item = (ListBoxItem)Select_Item.SelectedItem;
            Console.WriteLine("------------------{0}", item.Content);

            string computerName = item.Content.ToString();
            Console.WriteLine("computer name={0}", computerName);

            // A missing entry in socket_ht means the listener holds no state for this name, so the
            // toggles are disabled and unchecked. Otherwise they are enabled and show the
            // station's three stored flags.
            StateObject state = (StateObject)listener.socket_ht[computerName];
            if (state == null)
            {
                Wifi_AS_CheckBox.IsEnabled = false;
                Mac_AP_CheckBox.IsEnabled = false;
                Log_CheckBox.IsEnabled = false;


                Wifi_AS_CheckBox.IsChecked = false;
                Mac_AP_CheckBox.IsChecked = false;
                Log_CheckBox.IsChecked = false;
            }
            else
            {
                Wifi_AS_CheckBox.IsEnabled = true;
                Mac_AP_CheckBox.IsEnabled = true;
                Log_CheckBox.IsEnabled = true;


                Wifi_AS_CheckBox.IsChecked = state.is_auto_sw_enable;
                Mac_AP_CheckBox.IsChecked = state.is_mac_clone_enable;
                Log_CheckBox.IsChecked = state.is_log_enable;

            }

            //search computer
            string dataSource = "log.db";
            using (SQLiteConnection conn = new SQLiteConnection("data source=" + dataSource))
            {

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                    int computerPK = -1;

                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {

                        cmd.Connection = conn;
                        // The station name is bound as a parameter. The key from column 0 is what
                        // LogInfo rows store in their computerName column.
                        cmd.CommandText = "SELECT * FROM DisplayName Where name=@name";
                        cmd.Parameters.AddWithValue("@name", computerName);
                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {

                            // check if there is any row find
                            if (dataReader.Read())
                            {
                                computerPK = dataReader.GetInt32(0);
                            }
                            else
                            {
                                // With no matching DisplayName row, computerPK stays -1 and the
                                // grid stays empty.
                                Console.WriteLine("*************NODATA_ListBox_SelectionChanged");
                            }

                        }
                    }
                    //search logInfo
                    if (computerPK > -1)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand())
                        {

                            // Restricting to pk greater than savePK hides rows that existed before
                            // this window started.
                            string str = "SELECT * FROM LogInfo Where computerName='" + computerPK.ToString() + "' AND pk > " + savePK.ToString();
                            cmd.Connection = conn;
                            cmd.CommandText = str;
                            using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                            {

                                // check if there is any row find
                                while (dataReader.Read())
                                {
                                    // Columns are read by position, so the LogInfo table's column
                                    // order must match these indexes: user name at 2, dock
                                    // identifier at 3, and so on through the time stamp at 14.
                                    // GetString expects text values in each of these columns.
                                    var UniqueDockName = dataReader.GetString(3);
                                    //Split the unique dock name into dock name and MAC address
                                    string[] dockNameParts = UniqueDockName.Split('-');

                                    var Type = dataReader.GetString(4);
                                    var Device_Type = dataReader.GetString(5);
                                    var Connected = dataReader.GetString(6);
                                    var Description = dataReader.GetString(7);
                                    var Device_Info = dataReader.GetString(8);
                                    var Port = dataReader.GetString(9);
                                    var Vid = dataReader.GetString(10);
                                    var Pid = dataReader.GetString(11);
                                    var Manufacturer = dataReader.GetString(12);
                                    var Distinct_ID = dataReader.GetString(13);
                                    var Time_Stamp = dataReader.GetString(14);
                                    var User_Name = dataReader.GetString(2);
                                    if (dockNameParts.Length != 2)
                                    {
                                        dockNameParts = new string[2];
                                        dockNameParts[0] = String.Empty;
                                        dockNameParts[1] = String.Empty;
                                    }

                                    // Each row is inserted at index 0, so the last row the query
                                    // returns ends up at the top of the grid.
                                    LogInfo_Data.Items.Insert(0, new LogInfo { UserName = User_Name, DockName = dockNameParts[0], MAC_ADDR = dockNameParts[1], Type = Type, Device_Type = Device_Type, Connected = Connected, Description = Description, Device_Info = Device_Info, Port = Port, Vid = Vid, Pid = Pid, Manufacturer = Manufacturer, Distinct_ID = Distinct_ID, Time_Stamp = Time_Stamp });



                                }
                            }
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Stores one log record. It looks up the station's DisplayName key and then inserts a
        /// LogInfo row whose value list is the caller's pre-quoted text. If the name has no
        /// DisplayName row, nothing is inserted and only a console line is written.
        /// </summary>
        public void ExeSqlite(String computer, String value)
        {
            Console.WriteLine("ExeSqlite={0}", value);

            string dataSource = "log.db";
            using (SQLiteConnection conn = new SQLiteConnection("data source=" + dataSource))
            {

                if (conn.State != ConnectionState.Open)
                {

                    conn.Open();
                    int computerPK = -1;
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {

                        cmd.Connection = conn;
                        // Only the first matching DisplayName row is used.
                        cmd.CommandText = "SELECT * FROM DisplayName Where name=@name";
                        cmd.Parameters.AddWithValue("@name", computer);
                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {

                            // check if there is any row find
                            if (dataReader.Read())
                            {
                                computerPK = dataReader.GetInt32(0);
                            }
                            else
                            {
                                Console.WriteLine("*************NODATA_ExeSqlite");
                            }

                        }
                    }
                    //search logInfo
                    if (computerPK > -1)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand())
                        {
                            // value already holds thirteen comma-separated SqlText literals in the
                            // order dockID through userName. The statement adds the integer key in
                            // front and, for serverTime, SQLite's current Unix time in seconds
                            // from strftime('%s', 'now').
                            string str2 = "INSERT INTO LogInfo (computerName, dockID, connected, type, deviceType, description, deviceInfo, port, vid, pid, distinctID, manufacturer, timeStamp, userName, serverTime) VALUES (" + computerPK + "," + value + ",strftime('%s', 'now'))";
                            Console.WriteLine("STR={0}", str2);

                            cmd.Connection = conn;
                            cmd.CommandText = str2;
                            cmd.ExecuteNonQuery();
                            Console.WriteLine("INSERT INTO LogInfo End");

                        }
                    }
                }

            }
        }

        /// <summary>
        /// Looks up the selected station's DisplayName row and writes its name and key to the
        /// console. The finally block closes the connection whether or not the query succeeds.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {

            string dataSource = "log.db";
            SQLiteConnection conn = new SQLiteConnection("data source=" + dataSource);
            try
            {

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                    SQLiteDataReader sqdr;
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {

                        cmd.Connection = conn;
                        cmd.CommandText = "SELECT * FROM DisplayName Where name=@name";
                        cmd.Parameters.AddWithValue("@name", ((ListBoxItem)Select_Item.SelectedItem).Content.ToString());
                        sqdr = cmd.ExecuteReader();

                        if (sqdr.Read())
                        {
                            Console.WriteLine(sqdr.GetString(1) + " " + sqdr.GetInt32(0));
                        }
                    }
                }
            }
            finally
            {
                conn.Close();
            }
        }


        /// <summary>
        /// Sends the log toggle's new state to the selected station. IsChecked == true turns an
        /// indeterminate (null) state into false. The code 3 identifies this toggle to
        /// Send_Message, just as 2 and 1 do in the two handlers below.
        /// </summary>
        private void Log_CheckBox_Click(object sender, RoutedEventArgs e)
        {

            string computerName = ((ListBoxItem)(Select_Item.SelectedItem)).Content.ToString();

            // The StateObject comes from the same name-keyed table that ListBox_SelectionChanged
            // used to enable these checkboxes.
            StateObject state = (StateObject)listener.socket_ht[computerName];
            listener.Send_Message(state, 3, ((CheckBox)sender).IsChecked == true);
        }

        /// <summary>
        /// Sends the Mac_AP toggle's state to the selected station with code 2.
        /// </summary>
        private void Mac_AP_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            string computerName = ((ListBoxItem)(Select_Item.SelectedItem)).Content.ToString();

            StateObject state = (StateObject)listener.socket_ht[computerName];
            listener.Send_Message(state, 2, ((CheckBox)sender).IsChecked == true);
        }

        /// <summary>
        /// Sends the Wifi_AS toggle's state to the selected station with code 1.
        /// </summary>
        private void Wifi_AS_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            string computerName = ((ListBoxItem)(Select_Item.SelectedItem)).Content.ToString();

            StateObject state = (StateObject)listener.socket_ht[computerName];
            listener.Send_Message(state, 1, ((CheckBox)sender).IsChecked == true);

        }



        #region other


        /// <summary>
        /// Snapshot of the columns in XAML order, taken at load before saved settings are applied.
        /// RestoreDefaultButton_Click uses it to undo any reordering.
        /// </summary>
        private readonly List<GridViewColumn> _defaultGridViewColumnOrder = new List<GridViewColumn>();
        /// <summary>
        /// Visible column order just after the saved settings were applied, with every entry marked
        /// visible. Window_Closing compares against it to decide whether to rewrite the settings
        /// file. It stays empty when no usable settings file existed.
        /// </summary>
        private readonly List<ColumnSettings> _userColumnOrder = new List<ColumnSettings>();
        /// <summary>
        /// Columns the user has hidden. They are removed from the grid but kept here so a context
        /// menu can offer them for re-insertion.
        /// </summary>
        private readonly ObservableCollection<GridViewColumn> _hiddenGridViewColumns = new ObservableCollection<GridViewColumn>();
        public event PropertyChangedEventHandler PropertyChanged;



        /// <summary>
        /// Column whose header was right-clicked last. AddGridViewColumn inserts the restored
        /// column just after it.
        /// </summary>
        private GridViewColumn _insertedGridViewColumn;

        /// <summary>
        /// Raised by hand only when the hidden count moves between zero and non-zero, because that
        /// is the only time this value changes.
        /// </summary>
        public Boolean HasHiddenGridViewColumn
        {
            get { return _hiddenGridViewColumns.Count != 0; }
        }

        public ObservableCollection<GridViewColumn> HiddenGridViewColumns
        {
            get { return _hiddenGridViewColumns; }
        }

        public ICommand AddGridViewColumnCommand { get; private set; }
        public ICommand RemoveGridViewColumnCommand { get; private set; }

        /// <summary>
        /// Applies ColumnSetings.xml if it exists and can be read. Any read or deserialize failure
        /// leaves the XAML layout untouched.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (GridViewColumn gridViewColumn in LogInfoGridView.Columns)
            {
                _defaultGridViewColumnOrder.Add(gridViewColumn);
            }

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ColumnSetings.xml");
            if (File.Exists(path))
            {
                Boolean settingsRead = true;
                List<ColumnSettings> savedColumnOrder = null;
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<ColumnSettings>));
                    using (TextReader tr = new StreamReader(path))
                    {
                        XmlTextReader xmlTextReader = new XmlTextReader(tr);
                        // Prohibiting DTD processing makes a file that contains a DTD throw. The
                        // catch below then treats it as unreadable settings.
                        xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                        xmlTextReader.Read();
                        savedColumnOrder = serializer.Deserialize(xmlTextReader) as List<ColumnSettings>;
                    }
                }
                catch (Exception)
                {
                    settingsRead = false;
                }

                if (settingsRead && savedColumnOrder != null && savedColumnOrder.Count > 0)
                {
                    // Each saved visible column is moved to the next free position from the left,
                    // and each saved hidden column is removed. For example, the list [Port
                    // visible, UserName visible, Vid hidden] puts Port at index 0 and UserName at
                    // 1, and hides Vid. Columns not named in the file keep their relative order
                    // after the moved ones.
                    int visibleGridViewColumnIndex = 0;
                    foreach (ColumnSettings savedColumnSettings in savedColumnOrder)
                    {
                        for (int i = 0; i < LogInfoGridView.Columns.Count; i++)
                        {
                            GridViewColumn currentIndexGridViewColumn = LogInfoGridView.Columns[i];

                            // Columns are identified by their DisplayMemberBinding path, which is
                            // a LogInfo property name. Every column is expected to have a Binding
                            // there.
                            Binding binding = currentIndexGridViewColumn.DisplayMemberBinding as Binding;
                            if (binding.Path.Path.Equals(savedColumnSettings.Name))
                            {
                                if (savedColumnSettings.Visible)
                                {
                                    LogInfoGridView.Columns.Move(i, visibleGridViewColumnIndex++);
                                }
                                else
                                {
                                    _hiddenGridViewColumns.Add(currentIndexGridViewColumn);
                                    // Removing at i is safe here because the loop breaks right
                                    // after, so the shifted indexes are never visited.
                                    LogInfoGridView.Columns.RemoveAt(i);
                                }

                                break;
                            }
                        }
                    }

                    // Recorded after the settings are applied, so this list is the baseline for
                    // the change check at closing.
                    foreach (GridViewColumn gridViewColumn in LogInfoGridView.Columns)
                    {
                        Binding binding = gridViewColumn.DisplayMemberBinding as Binding;
                        _userColumnOrder.Add(new ColumnSettings(binding.Path.Path,true));
                    }

                    // Tells bindings that hidden columns now exist, since they were added without
                    // going through RemoveGridViewColumn.
                    if (_hiddenGridViewColumns.Count != 0)
                    {
                        RaisePropertyChanged("HasHiddenGridViewColumn");
                    }
                }
            }
        }

        /// <summary>
        /// Saves the column layout only when the visible columns differ from the layout recorded at
        /// load. Visible columns are saved first in grid order, and hidden ones are appended with
        /// Visible set to false.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A count mismatch alone marks the layout as changed. This also happens when no
            // settings file was loaded, because the baseline is then empty, so a first run writes
            // the file on close.
            Boolean orderChanged = _userColumnOrder.Count != LogInfoGridView.Columns.Count;
            List<ColumnSettings> columnOrder = new List<ColumnSettings>();

            int visibleColumnIndex = 0;
            foreach (GridViewColumn gridViewColumn in LogInfoGridView.Columns)
            {
                Binding binding = gridViewColumn.DisplayMemberBinding as Binding;
                string visibleColumnName = binding.Path.Path;

                columnOrder.Add(new ColumnSettings(visibleColumnName, true));

                if (!orderChanged)
                {
                    // The index advances only while no difference has been found. Once
                    // orderChanged is true, the comparison stops, which keeps the index within the
                    // baseline's count.
                    if (_userColumnOrder[visibleColumnIndex++].Name != visibleColumnName)
                    {
                        orderChanged = true;
                    }
                }
            }

            if (!orderChanged)
            {
                return;
            }

            foreach (GridViewColumn hiddenGridViewColumn in _hiddenGridViewColumns)
            {
                Binding binding = hiddenGridViewColumn.DisplayMemberBinding as Binding;
                string hiddenColumnName = binding.Path.Path;

                columnOrder.Add(new ColumnSettings(hiddenColumnName, false));
            }

            // An empty namespace mapping keeps the serializer from writing the default xsi and xsd
            // declarations on the root element.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            XmlSerializer serializer = new XmlSerializer(columnOrder.GetType());
            // The false argument overwrites any existing file instead of appending to it.
            using (TextWriter tw = new StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ColumnSetings.xml"), false))
            {
                serializer.Serialize(tw, columnOrder, ns);
            }
        }


        /// <summary>
        /// Each header's right-click handler records that header's column as the insertion anchor
        /// and opens its context menu. The handlers below do the same for the other columns.
        /// </summary>
        private void DockNameGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = DockNameGridViewColumn;
            DockNameContextMenu.IsOpen = true;
        }


        private void MacAddrGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = MacAddrGridViewColumn;
            MacAddrContextMenu.IsOpen = true;
        }


        private void UserNameGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = UserNameGridViewColumn;
            UserNameContextMenu.IsOpen = true;
        }

        private void ConnectedGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = ConnectedGridViewColumn;
            ConnectedContextMenu.IsOpen = true;
        }
        private void TypeGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = TypeGridViewColumn;
            TypeContextMenu.IsOpen = true;
        }
        private void DescriptionGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = DescriptionGridViewColumn;
            DescriptionContextMenu.IsOpen = true;
        }
        private void DeviceTypeGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = DeviceTypeGridViewColumn;
            DeviceTypeContextMenu.IsOpen = true;
        }
        private void DeviceInfoGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = DeviceInfoGridViewColumn;
            DeviceInfoContextMenu.IsOpen = true;
        }
        private void PortGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = PortGridViewColumn;
            PortContextMenu.IsOpen = true;
        }
        private void VidGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = VidGridViewColumn;
            VidContextMenu.IsOpen = true;
        }
        private void PidGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = PidGridViewColumn;
            PidContextMenu.IsOpen = true;
        }
        private void ManufacturerGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = ManufacturerGridViewColumn;
            ManufacturerContextMenu.IsOpen = true;
        }
        private void DistinctIdGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = DistinctIdGridViewColumn;
            DistinctIdContextMenu.IsOpen = true;
        }
        private void TimeStampGridViewColumnHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _insertedGridViewColumn = TimeStampGridViewColumn;
            TimeStampContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Raises PropertyChanged for the named property when anyone is subscribed.
        /// </summary>
        protected void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Restores a hidden column, given the MenuItem whose Header is that column. It is inserted
        /// just after the right-clicked column. If that anchor is no longer in the grid, IndexOf
        /// returns -1 and the column goes to index 0.
        /// </summary>
        private void AddGridViewColumn(object sender)
        {
            GridViewColumn gridViewColumn = (sender as MenuItem).Header as GridViewColumn;
            LogInfoGridView.Columns.Insert(LogInfoGridView.Columns.IndexOf(_insertedGridViewColumn) + 1, gridViewColumn);
            _hiddenGridViewColumns.Remove(gridViewColumn);

            // Raised only when the last hidden column comes back, because only then does
            // HasHiddenGridViewColumn flip to false.
            if (_hiddenGridViewColumns.Count == 0)
            {
                RaisePropertyChanged("HasHiddenGridViewColumn");
            }
        }
        /// <summary>
        /// Hides the visible column whose binding path equals name, such as "Port". If no column
        /// matches, nothing changes.
        /// </summary>
        private void RemoveGridViewColumn(string name)
        {
            for (int i = 0; i < LogInfoGridView.Columns.Count; i++)
            {
                GridViewColumn gridViewColumn = LogInfoGridView.Columns[i];
                Binding binding = gridViewColumn.DisplayMemberBinding as Binding;

                if (binding.Path.Path.Equals(name))
                {
                    _hiddenGridViewColumns.Add(gridViewColumn);

                    // A count of 1 means the list was empty before this column was added, so
                    // HasHiddenGridViewColumn has just become true.
                    if (_hiddenGridViewColumns.Count == 1)
                    {
                        RaisePropertyChanged("HasHiddenGridViewColumn");
                    }

                    LogInfoGridView.Columns.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes the saved settings and then puts every column back in XAML order. The baseline
        /// recorded at load is left unchanged, so closing saves the default layout again whenever
        /// it differs from that baseline.
        /// </summary>
        private void RestoreDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ColumnSetings.xml");
            File.Delete(path);

            // Hidden columns are first appended at the end. The loop below then moves each column
            // to its default position.
            foreach (GridViewColumn gridViewColumn in _hiddenGridViewColumns)
            {
                LogInfoGridView.Columns.Add(gridViewColumn);
            }
            _hiddenGridViewColumns.Clear();
            RaisePropertyChanged("HasHiddenGridViewColumn");

            // Each column in default order is moved to the next slot from the left. After the
            // pass, the grid matches the order captured at load.
            int visibleColumnIndex = 0;
            foreach (GridViewColumn defaultGridViewColumn in _defaultGridViewColumnOrder)
            {
                Binding defaultBinding = defaultGridViewColumn.DisplayMemberBinding as Binding;
                string name = defaultBinding.Path.Path;

                for (int index = 0; index < LogInfoGridView.Columns.Count; index++)
                {
                    GridViewColumn actualGridViewColumn = LogInfoGridView.Columns[index];
                    Binding actualBinding = actualGridViewColumn.DisplayMemberBinding as Binding;

                    if (actualBinding.Path.Path.Equals(name))
                    {
                        LogInfoGridView.Columns.Move(index, visibleColumnIndex++);
                        break;
                    }
                }
            }

        }
        #endregion

        /// <summary>
        /// Row model for the grid. Its property names are the binding paths that identify columns
        /// in the settings file.
        /// </summary>
        private class LogInfo
        {
            public string UserName { get; set; }
            public string DockName { get; set; }
            public string MAC_ADDR { get; set; }
            public string Type { get; set; }
            public string Device_Type { get; set; }
            public string Connected { get; set; }
            public string Description { get; set; }
            public string Device_Info { get; set; }
            public string Port { get; set; }
            public string Vid { get; set; }
            public string Pid { get; set; }
            public string Manufacturer { get; set; }
            public string Distinct_ID { get; set; }
            public string Time_Stamp { get; set; }
        }

        /// <summary>
        /// One entry of the saved column layout, written and read by XmlSerializer as a list. The
        /// public fields become XML elements. The struct's implicit parameterless constructor lets
        /// deserialization create entries.
        /// </summary>
        [Serializable]
        public struct ColumnSettings
        {
            public string Name;
            public bool Visible;

            /// <summary>
            /// Visible is true for columns shown in the grid and false for columns kept in the
            /// hidden list.
            /// </summary>
            public ColumnSettings(string name, bool visible)
            {
                Name = name;
                Visible = visible;
            }
        }

    }
}
