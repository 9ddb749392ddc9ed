/*
 * Serves one accepted socket. Run reads bytes until the peer closes and parses them into framed
 * messages, keeping parser state across Receive calls so a frame may span several reads. A type 1
 * frame has its UTF-8 payload raised through LogIncoming. A type 2 frame passes the payload and
 * the remote endpoint to CheckConnectStatus, which records the pair in the DisplayName table of a
 * SQLite file and raises DockingStationModelAdded when the name is new. Both events are raised on
 * the thread that runs Run, and the socket is closed when the loop ends.
 */
using System;
using System.Text;

using System.Net.Sockets;
using System.Data;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace OutlookExpanderStyle
{
    class TcpListener
    {
        public class LogIncomingEventArgs : EventArgs
        {
            public string Content { get; private set; }
            public LogIncomingEventArgs(string content)
            {
                Content = content;
            }
        }

        public class DockingStationModelAddedEventArgs : EventArgs
        {
            public string ModelName { get; private set; }
            public DockingStationModelAddedEventArgs(string modelName)
            {
                ModelName = modelName;
            }
        }

        public delegate void LogIncomingEventHandler(object sender, LogIncomingEventArgs e);
        public event LogIncomingEventHandler LogIncoming;

        public delegate void DockingStationModelAddedEventHandler(object sender, DockingStationModelAddedEventArgs e);
        public event DockingStationModelAddedEventHandler DockingStationModelAdded;

        /// <summary>
        /// Supplied by the caller; Run reads from it and closes it.
        /// </summary>
        private Socket socket;

        public TcpListener(Socket s)
        {
            socket = s;


        }

        /// <summary>
        /// Upserts by name: a SELECT decides whether to update the stored ip or insert a new row.
        /// Only the insert raises DockingStationModelAdded, so a name reconnecting from a new
        /// address is updated without an event.
        /// </summary>
        public void CheckConnectStatus(string data, string ip) 
        {
            Console.WriteLine("*******************CheckConnectStatus Start");
            Console.WriteLine("DATA={0},IP={1}", data, ip);

            // A relative path, so the database file is resolved against the process's current
            // working directory.
            String conString = @"log.db";

            using (SQLiteConnection conn = new SQLiteConnection("data source=" + conString))
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();

                    bool exist = false;
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = "SELECT * FROM DisplayName Where name=@name";
                        cmd.Parameters.AddWithValue("@name", data);
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {

                            if (reader.Read())
                            {
                                exist = true;
                            }

                        }
                    }
                    if (exist == true)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand())
                        {
                            Console.WriteLine("DB UPDATE_S");
                            cmd.Connection = conn;
                            cmd.CommandText = "update DisplayName set ip=@ip Where name=@name";
                            cmd.Parameters.AddWithValue("@ip", ip);
                            cmd.Parameters.AddWithValue("@name", data);
                            cmd.ExecuteNonQuery();
                            Console.WriteLine("DB UPDATE_E");
                        }                       
                    }
                    else
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand())
                        {
                            Console.WriteLine("DB UPDATE_S");
                            cmd.Connection = conn;
                            cmd.CommandText = "INSERT INTO DisplayName (name,ip) VALUES (@name,@ip)";
                            cmd.Parameters.AddWithValue("@name", data);
                            cmd.Parameters.AddWithValue("@ip", ip);
                            cmd.ExecuteNonQuery();
                            Console.WriteLine("DB UPDATE_E");                            
                        }
                        OnDockingStationModelAdded(new DockingStationModelAddedEventArgs(data));
                    }
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Frame layout is a type byte (1 or 2), length high byte, length low byte, checksum,
        /// inverted checksum, then Len payload bytes. For example, 02 00 03 C6 39 41 42 43 has Len
        /// 3 and payload at Idx 5 to 7. Its sum 0xC6 matches the checksum and C6 XOR 39 = FF, so
        /// CheckConnectStatus receives "ABC".
        /// </summary>
        public void Run()
        {

            byte[] DataRec;

            // Holds the payload of the frame in progress; it is cleared at each frame start, and
            // its 2048-byte size caps Len.
            byte[] recBuffer = new byte[2048]; 
            int recLength;    
     
            // Sta is 0 while hunting for a frame start and otherwise holds the frame type. Idx is
            // the byte position within the current frame, with the type byte at 0.
            short Sta = 0;
            UInt32 Idx = 0;
            int Len = 0;
            int ClientChk = 0;
            int ClientInvChk = 0;
            int Chksum = 0;

            while (true)
            {
                DataRec = new byte[2048];
                Console.WriteLine("***Connect");
                // Blocks until data arrives; a return of 0 means the peer shut down the
                // connection.
                recLength = socket.Receive(DataRec);
                Console.WriteLine("REC={0}", System.Text.Encoding.UTF8.GetString(DataRec, 0, recLength));  

                if (recLength == 0)
                {
                    break;
                }
                for (int i = 0; i < recLength; i++)
                {
                    if (Sta == 0)
                    {
                        // Outside a frame, any byte other than 1 or 2 is skipped.
                        if ((DataRec[i] == 1) || (DataRec[i] == 2))
                        {
                            Sta = DataRec[i];
                            Idx = 0;
                            Len = 0;
                            ClientChk = 0;
                            ClientInvChk = 0;
                            Chksum = 0;
                            Array.Clear(recBuffer, 0, recBuffer.Length);
                        }
                    }

                    // A failed check inside this block can set Sta to 0, but the remaining tests
                    // still run for the current byte. Later bytes then go back to hunting for a
                    // start byte.
                    if (Sta != 0)
                    {
                        if (Idx == 1)
                        {
                            Len = Len | (DataRec[i] << 8);
                        }

                        if (Idx == 2)
                        {
                            Len = Len | DataRec[i];

                            Console.WriteLine("RECV_DATA_LENGTH_16H:{0:X}", Len);
                            Console.WriteLine("RECV_DATA_LENGTH_10H:{0}", Len);

                            // A length above 2048 would write past recBuffer, so the frame is
                            // abandoned.
                            if (Len > recBuffer.Length)
                            {
                                Sta = 0;
                            }
                        }

                        if (Idx == 3)
                        {
                            ClientChk = DataRec[i]; 

                            Console.WriteLine("RECV_DATA_CLIENT_CHKSUM:{0:X},({1:X})", ClientChk, ClientChk ^ 0xFF);

                        }

                        if (Idx == 4)
                        {
                            ClientInvChk = DataRec[i]; 

                            Console.WriteLine("RECV_DATA_CLIENT_INVCHKSUM:{0:X},({1:X})", ClientInvChk, ClientInvChk ^ 0xFF);

                            // The two check bytes must be bitwise complements, for example 0xC6
                            // and 0x39.
                            if ((ClientChk ^ ClientInvChk) != 0xFF)
                            {
                                Sta = 0;
                            }
                        }

                        if (Idx >= 5)
                        {
                            // The sum covers payload bytes only, and only its low 8 bits are
                            // compared: 0x41+0x42+0x43 = 0xC6.
                            Chksum = Chksum + DataRec[i];

                            recBuffer[Idx - 5] = DataRec[i];
                        }

                        // The last payload byte sits at Idx Len+4. With Len 0 this fires at Idx 4,
                        // so an empty frame needs checksum 0.
                        if (Idx == Len + 4)
                        {
                            Console.WriteLine("index={0}", Idx);
                            Console.WriteLine("length={0}", Len);

                            Console.WriteLine("RECV_DATA_CHKSUM:{0:X},({1:X})", Chksum & 0xFF, Chksum ^ 0xFF);
                            Console.WriteLine("********************************************");

                            // A mismatched checksum drops the frame without any event; in both
                            // outcomes Sta returns to 0.
                            if ((Chksum & 0xFF) == ClientChk)
                            {
                                if (Sta == 1)
                                {
                                    OnLogIncoming(new LogIncomingEventArgs(System.Text.Encoding.UTF8.GetString(recBuffer, 0, Len)));

                                }
                                else if(Sta == 2)
                                {
                                    // RemoteEndPoint.ToString includes the port, so the stored ip
                                    // value carries both address and port.
                                    CheckConnectStatus(System.Text.Encoding.UTF8.GetString(recBuffer, 0, Len),socket.RemoteEndPoint.ToString());
                                }


                            }
                            Sta = 0;
                        }
                        Idx++;

                    }
                } 
            }

            Console.WriteLine("IP={0}", socket.RemoteEndPoint.ToString());
            socket.Close();
        }

        protected virtual void OnLogIncoming(LogIncomingEventArgs e)
        {
            LogIncoming?.Invoke(this, e);
        }

        protected virtual void OnDockingStationModelAdded(DockingStationModelAddedEventArgs e)
        {
            DockingStationModelAdded?.Invoke(this, e);
        }
    }
}
