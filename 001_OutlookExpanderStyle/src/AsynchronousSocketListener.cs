/*
 * Accepts TCP clients on port 9999, parses a framed byte protocol from each one, and turns
 * complete frames into events and a SQLite record. StartListening posts one asynchronous accept at
 * a time, paced by allDone. AcceptCallback gives each connection its own StateObject and starts
 * ReadCallback, which posts itself again after each read, so a frame may span several reads. A
 * type-2 frame names the client, records it in log.db through CheckConnectStatus and registers its
 * StateObject in socket_ht under that name. Type-1 frames carry log text that is raised through
 * LogIncoming. Send_Message sends a setting line back to a client.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.Collections;
using Newtonsoft.Json.Linq;
using System.IO;

namespace OutlookExpanderStyle
{
    /*
     * @ 2018/05/04 
     * redefined the communication protocol and modify the received package.
     */
    class AsynchronousSocketListener
    {
        /// <summary>
        /// Maps a client name to the StateObject of its latest named connection; it is locked
        /// because receive callbacks run on several threads.
        /// </summary>
        public Hashtable socket_ht = new Hashtable();
        /// <summary>
        /// Static, so every listener instance shares it: the accept loop waits on it and
        /// AcceptCallback signals it.
        /// </summary>
        public static ManualResetEvent allDone = new ManualResetEvent(false);

        /// <summary>
        /// Content holds the decoded text of a log frame, or an empty string when a named client
        /// disconnects; Name is the name the connection registered, null if a log frame comes
        /// before any naming frame.
        /// </summary>
        public class LogIncomingEventArgs : EventArgs
        {
            public string Content { get; private set; }
            public string Name { get; private set; }


            public LogIncomingEventArgs(string content, string name)
            {
                Content = content;
                Name = name;
            }
        }

        public delegate void LogIncomingEventHandler(object sender, LogIncomingEventArgs e);
        public event LogIncomingEventHandler LogIncoming;

        public AsynchronousSocketListener()
        {
        }

        public void StartListening()
        {
            // Listens on every IPv4 interface at the fixed port 9999.
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, 9999);

            Socket listener = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);

            // Bind the socket to the specified local endpoint.
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            try
            {
                listener.Bind(localEndPoint);
                // Up to 100 pending connections can queue before they are accepted.
                listener.Listen(100);
                // The loop has no exit; only an exception from Bind, Listen or BeginAccept reaches
                // the Close below.
                while (true)
                {
                    // Set the event to nonsignaled state.
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.
                    Console.WriteLine("Waiting for a connection...");
                    // Only one accept is outstanding at a time: Reset clears the last signal, and
                    // WaitOne blocks until AcceptCallback signals.
                    listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        listener);

                    // Wait until a connection is made before continuing.
                    allDone.WaitOne();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            listener.Close();

            Console.WriteLine("\nPress ENTER to continue...");
            Console.Read();
        }

        public void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.
            Console.WriteLine("AcceptCallback is OK");
            // Signalled before EndAccept, so the loop posts the next accept while this connection
            // is still being set up.
            allDone.Set();

            // Get the socket that handles the client request.
            Socket listener = (Socket)ar.AsyncState;
            Socket handler = listener.EndAccept(ar);

            // Create the state object.
            StateObject state = new StateObject();
            state.workSocket = handler;
            handler.BeginReceive(state.data, 0, StateObject.BufferSize, 0,
                new AsyncCallback(ReadCallback), state);
        }


        /*
         * @ 2018/05/04
         * modify the protocol on receiving packet. Declare three variables in StateObject, 1. string_start (check there is a package sent) 2. string_index (check finishing receive the package) 3. length (check receive correct length of data)
         * support react log, react status, and react close client 
         */
        public void ReadCallback(IAsyncResult ar)
        {
            // Parses received bytes one at a time as a state machine over frames laid out as: byte
            // 0 type (0x01 log, 0x02 name), bytes 1 and 2 the payload length, byte 3 a checksum,
            // byte 4 its bitwise inverse, then the payload; the checksum is the low 8 bits of the
            // sum of the payload bytes.
            Console.WriteLine("GG~~~~~");
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            // Read data from the client socket. 
            int read;
            // A receive error counts as a zero-byte read, so the connection takes the close path
            // below.
            try
            {
                read = handler.EndReceive(ar);
            }
            catch
            {
                read = 0;
            }

            Console.WriteLine("DATA*****={0},rec={1}", state.data, read);
            // Data was read from the client socket.
            if (read > 0)
            {
                Console.WriteLine("GG~~recv~~");
                // string_index counts the position within the current frame, with the start byte
                // at index 0.
                for (int i = 0; i < read; i++)
                {
                    // While idle, any byte other than 0x01 or 0x02 is skipped, so bytes between
                    // frames are dropped.
                    if (state.string_start == 0)
                    {
                        // start with 0x01 or 0x02
                        if (state.data[i] == 0x01 || state.data[i] == 0x02)
                        {
                            state.string_start = state.data[i];
                            state.string_index = 0;

                            state.length = 0;
                            state.client_checksum = 0;
                            state.client_inv_checksum = 0;
                            state.checksum = 0;
                            //clear buff
                            Array.Clear(state.string_send, 0, state.string_send.Length);
                        }
                    }

                    if (state.string_start != 0)
                    {
                        // Get length
                        if (state.string_index == 1) { state.length |= (state.data[i] << 8); }
                        // The length is big-endian: index 1 is the high byte and index 2 the low,
                        // so bytes 0x01 0x2C give 300. A length above the size of string_send
                        // (2048) abandons the frame.
                        if (state.string_index == 2)
                        {
                            state.length |= state.data[i];
                            Console.WriteLine("RECV_DATA_LENGTH_16H:{0:X}", state.length);
                            Console.WriteLine("RECV_DATA_LENGTH_10H:{0}", state.length);
                            if (state.length > state.string_send.Length)
                            {
                                state.string_start = 0;
                            }
                        }
                        if (state.string_index == 3)
                        {
                            state.client_checksum = state.data[i];
                            Console.WriteLine("RECV_DATA_CLIENT_CHKSUM:{0:X},({1:X})", state.client_checksum, (state.client_checksum ^ 0xFF));
                        }
                        // Get client inverse checksum
                        if (state.string_index == 4)
                        {
                            state.client_inv_checksum = state.data[i];
                            Console.WriteLine("RECV_DATA_CLIENT_INVCHKSUM:{0:X},({1:X})", state.client_inv_checksum, (state.client_inv_checksum ^ 0xFF));
                            // Byte 4 must be the inverse of byte 3: checksum 0x5A needs 0xA5,
                            // since 0x5A ^ 0xA5 = 0xFF. If not, the frame is dropped and the
                            // parser waits for a new start byte.
                            if ((state.client_checksum ^ state.client_inv_checksum) != 0xff)
                            {
                                state.string_start = 0;
                            }
                        }

                        // Get Buff 
                        if (state.string_index >= 5)
                        {
                            // Payload bytes start at frame index 5 and are copied into string_send
                            // from offset 0, while their running sum builds the checksum.
                            state.checksum += state.data[i];
                            state.string_send[state.string_index - 5] = state.data[i];
                        }

                        // The last payload byte sits at index length + 4: with length 3 the
                        // payload is at indices 5, 6 and 7, and the frame completes at 7.
                        if (state.string_index == (state.length + 4))
                        {
                            Console.WriteLine("index={0}", state.string_index);
                            Console.WriteLine("length={0}", state.length);
                            Console.WriteLine("RECV_DATA_CHKSUM:{0:X},({1:X})", (state.checksum & 0xFF), (state.checksum ^ 0xFF));
                            Console.WriteLine("********************************************");
                            // Only the low 8 bits of the sum are compared: payload 0x80, 0x90,
                            // 0x10 sums to 0x120, giving 0x20. A mismatch drops the frame with no
                            // event.
                            if ((state.checksum & 0xFF) == state.client_checksum)
                            {
                                if (state.string_start == 1/*log*/)
                                {
                                    Console.WriteLine("OnLogIncoming1");
                                    // Decodes exactly length bytes as UTF-8; the rest of
                                    // string_send was zeroed when the frame started.
                                    OnLogIncoming(new LogIncomingEventArgs(Encoding.UTF8.GetString(state.string_send, 0, state.length), state.name));
                                }
                                else if (state.string_start == 2/*handle_online*/)
                                {
                                    Console.WriteLine("OnLogIncoming2");
                                    // A naming frame sets this connection's name; the database is
                                    // updated first, then the table entry, and a later connection
                                    // with the same name replaces it.
                                    state.name = Encoding.UTF8.GetString(state.string_send, 0, state.length);
                                    // Connections are read on several callback threads: the lock
                                    // keeps the stored row and socket_ht to one entry a name.
                                    lock (socket_ht)
                                    {
                                        CheckConnectStatus(state.name, handler.RemoteEndPoint.ToString());
                                        if (socket_ht.Contains(state.name))
                                        {
                                            socket_ht.Remove(state.name);

                                        }
                                        socket_ht.Add(state.name, state);
                                    }
                                    OnDockingCheckBoxStatus(new DockingCheckBoxStatusEventArgs(state.name));
                                }
                            }
                            // After a complete frame, accepted or not, the parser returns to idle.
                            state.string_start = 0;
                        }
                        state.string_index++;
                    }
                }
                // Posting the receive again keeps reading this connection, and any partial frame
                // stays in state for the next read.
                handler.BeginReceive(state.data, 0, StateObject.BufferSize, 0,
                         new AsyncCallback(ReadCallback), state);
            }
            else
            {
                lock (socket_ht)
                {
                    if (state.name != null && socket_ht[state.name] == state)
                    {
                        // Empty Content with the name tells LogIncoming subscribers that the client
                        // is gone. Connections without a name, or whose name a newer connection
                        // has taken over, close without an event.
                        OnLogIncoming(new LogIncomingEventArgs("", state.name));
                        socket_ht.Remove(state.name);
                    }
                }
                // The socket is closed on every disconnect, whether it was named or not.
                handler.Close();
                return;
            }
        }


        /// <summary>
        /// flag picks the setting line to send and the field to store: flag 2 with true sends
        /// "IsMacCloneEnabled=true\n" and sets is_mac_clone_enable to true. Send encodes the text
        /// as ASCII.
        /// </summary>
        public void Send_Message(StateObject obj, int flag /* 1:IsAutoSwitchEnabled 2:IsMacCloneEnabled 3:IsEventLogEnabled*/, bool MessageOn)
        {
            string text = null;
            if (flag == 1)
            {
                text = "IsAutoSwitchEnabled=" + (MessageOn ? "true" : "false") + "\n";
                obj.is_auto_sw_enable = MessageOn;
            }
            if (flag == 2)
            {
                text = "IsMacCloneEnabled=" + (MessageOn ? "true" : "false") + "\n";
                obj.is_mac_clone_enable = MessageOn;
            }
            if (flag == 3)
            {
                text = "IsEventLogEnabled=" + (MessageOn ? "true" : "false") + "\n";
                obj.is_log_enable = MessageOn;
            }
            Send(obj.workSocket, text);
        }

        private void Send(Socket handler, String data)
        {
            byte[] byteData = Encoding.ASCII.GetBytes(data);
            handler.BeginSend(byteData, 0, byteData.Length, 0, null, handler);
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = handler.EndSend(ar);
                Console.WriteLine("Sent {0} bytes to client.", bytesSent);

                handler.Shutdown(SocketShutdown.Both);
                handler.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Does nothing when LogIncoming has no subscribers; handlers run on the receive callback
        /// thread.
        /// </summary>
        protected void OnLogIncoming(LogIncomingEventArgs e)
        {
            LogIncoming?.Invoke(this, e);
        }

        public class DockingStationModelAddedEventArgs : EventArgs
        {
            public string ModelName { get; private set; }

            public DockingStationModelAddedEventArgs(string modelName)
            {
                ModelName = modelName;
            }
        }

        public delegate void DockingStationModelAddedEventHandler(object sender, DockingStationModelAddedEventArgs e);
        /// <summary>
        /// Raised by CheckConnectStatus only when a name gets a new row in DisplayName.
        /// </summary>
        public event DockingStationModelAddedEventHandler DockingStationModelAdded;

        protected virtual void OnDockingStationModelAdded(DockingStationModelAddedEventArgs e)
        {
            DockingStationModelAdded?.Invoke(this, e);
        }
        public class DockingCheckBoxStatusEventArgs : EventArgs
        {
            public string Name { get; private set; }

            public DockingCheckBoxStatusEventArgs(string name)
            {
                Name = name;
            }
        }

        public delegate void DockingCheckBoxStatusEventHandler(object sender, DockingCheckBoxStatusEventArgs e);
        /// <summary>
        /// Raised after each accepted naming frame, once the connection is stored in socket_ht.
        /// </summary>
        public event DockingCheckBoxStatusEventHandler DockingCheckBoxStatus;

        protected virtual void OnDockingCheckBoxStatus(DockingCheckBoxStatusEventArgs e)
        {
            DockingCheckBoxStatus?.Invoke(this, e);
        }
        /// <summary>
        /// Records a client name and its remote endpoint string in the DisplayName table of log.db,
        /// a path relative to the working directory. A row that exists gets its ip updated;
        /// otherwise a row is inserted and DockingStationModelAdded is raised. ReadCallback calls
        /// it inside lock(socket_ht), so writes from naming frames do not overlap.
        /// </summary>
        public void CheckConnectStatus(string data, string ip)
        {
            string computer_NAME;
            Console.WriteLine("*******************CheckConnectStatus Start");
            Console.WriteLine("DATA={0},IP={1}", data, ip);
            if (data.IndexOf("'", 0) == -1)
            {
                computer_NAME = data;
            }
            else
            {
                computer_NAME = data.Replace("'", "''");
            } 
            Console.WriteLine("computer_NAME={0}", computer_NAME);
            string localFilePath = "log.db";
            using (SQLiteConnection conn = new SQLiteConnection("data source=" + localFilePath))
            {
                // A newly built connection is closed, so this branch runs on every call.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                    bool exist = false;
                    using (SQLiteCommand command = new SQLiteCommand())
                    {
                        command.Connection = conn;
                        command.CommandText = "SELECT * FROM DisplayName Where name=@name";
                        command.Parameters.AddWithValue("@name", data);
                        using (SQLiteDataReader dr = command.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                exist = true;
                            }
                        }
                    }
                    if (exist)
                    {
                        using (SQLiteCommand command = new SQLiteCommand())
                        {
                            Console.WriteLine("DB UPDATE_S");
                            command.Connection = conn;
                            command.CommandText = "update DisplayName set ip=@ip Where name=@name";
                            command.Parameters.AddWithValue("@ip", ip);
                            command.Parameters.AddWithValue("@name", data);
                            command.ExecuteNonQuery();
                            Console.WriteLine("DB UPDATE_E");
                        }
                    }
                    else
                    {
                        using (SQLiteCommand command = new SQLiteCommand())
                        {
                            Console.WriteLine("DB UPDATE_S");
                            command.Connection = conn;
                            command.CommandText = "INSERT INTO DisplayName (name,ip) VALUES (@name,@ip)";
                            command.Parameters.AddWithValue("@name", data);
                            command.Parameters.AddWithValue("@ip", ip);
                            command.ExecuteNonQuery();
                            Console.WriteLine("DB UPDATE_E");
                        }
                        OnDockingStationModelAdded(new DockingStationModelAddedEventArgs(data));
                    }
                    conn.Close();
                }
            }
        }
    }
}
