using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace OutlookExpanderStyle.Tests
{
    public class ListenerTests
    {
        [Fact]
        public void LogFrameSplitInsideItsHeaderArrivesWhole()
        {
            using (var events = new Events(null))
            using (var agent = Agent.Connect())
            {
                // This write ends inside the frame header, and the pause lets the listener read it
                // on its own before the rest arrives.
                agent.Send(new byte[] { 0x01, 0x00 });
                System.Threading.Thread.Sleep(100);
                agent.Send(new byte[] { 0x02, 0x83, 0x7C, 0x41, 0x42 });

                // Passes only if the listener joins both reads into one frame and raises a single
                // log event.
                Assert.Equal("AB", Agent.Next(events.Logs));
            }
        }

        [Fact]
        public void OnlineFrameRegistersTheStationOnceAndUpdatesItsAddress()
        {
            string name = Agent.NewName();
            using (var events = new Events(name))
            using (var first = Agent.Connect())
            using (var second = Agent.Connect())
            {
                first.Send(Agent.Frame(2, name));
                Assert.Equal(name, Agent.Next(events.CheckBoxes));
                Assert.Equal(name, Agent.Next(events.Added));
                Assert.Equal(new[] { first.LocalEndPoint.ToString() }, Agent.Addresses(name));
                var state = (StateObject)Agent.Listener.socket_ht[name];
                Assert.Equal(first.LocalEndPoint, state.workSocket.RemoteEndPoint);

                // The same name from a second connection raises the checkbox event again, but no
                // further Added event, and the stored address and the socket_ht entry move to the
                // newer connection.
                second.Send(Agent.Frame(2, name));
                Assert.Equal(name, Agent.Next(events.CheckBoxes));
                Assert.Equal(new[] { second.LocalEndPoint.ToString() }, Agent.Addresses(name));
                state = (StateObject)Agent.Listener.socket_ht[name];
                Assert.Equal(second.LocalEndPoint, state.workSocket.RemoteEndPoint);
                Assert.Empty(events.Added);
            }
        }

        [Fact]
        public void OnlineFramesArrivingTogetherStoreTheStationOnce()
        {
            string name = Agent.NewName();
            using (var events = new Events(name))
            using (var first = Agent.Connect())
            using (var second = Agent.Connect())
            using (var conn = new SQLiteConnection("data source=" + Path.Combine(Agent.Folder, "log.db")))
            {
                // Another writer, such as the window's log insert, holds log.db while both arrive.
                conn.Open();
                // BEGIN IMMEDIATE holds the write lock, so both online frames wait behind it; the
                // sleep lets both arrive before COMMIT releases it.
                new SQLiteCommand("BEGIN IMMEDIATE", conn).ExecuteNonQuery();
                first.Send(Agent.Frame(2, name));
                second.Send(Agent.Frame(2, name));
                Thread.Sleep(300);
                new SQLiteCommand("COMMIT", conn).ExecuteNonQuery();

                // Both frames raise a checkbox event, yet only one stored address and one Added
                // event result, so the duplicate check has to hold for frames handled together.
                Assert.Equal(name, Agent.Next(events.CheckBoxes));
                Assert.Equal(name, Agent.Next(events.CheckBoxes));
                Assert.Single(Agent.Addresses(name));
                Assert.Equal(name, Agent.Next(events.Added));
                Assert.Empty(events.Added);
            }
        }

        [Fact]
        public void LogFrameCarriesTheStationNameAndBadFramesRaiseNothing()
        {
            string name = Agent.NewName();
            using (var events = new Events(name))
            using (var agent = Agent.Connect())
            {
                // Log frames are attributed to a station only after it has come online on that
                // connection.
                Agent.Online(agent, name);

                byte[] badChecksum = Agent.Frame(1, "bad checksum");
                badChecksum[3] ^= 1;
                badChecksum[4] ^= 1;
                byte[] badInverse = Agent.Frame(1, "bad inverse");
                badInverse[4] ^= 1;
                // All three frames go in one write; the two broken ones must be dropped without
                // losing the frame boundary, so the next event is "good".
                agent.Send(badChecksum.Concat(badInverse).Concat(Agent.Frame(1, "good")).ToArray());

                Assert.Equal("good", Agent.Next(events.Logs));
            }
        }

        [Fact]
        public void ClosingTheConnectionReportsTheStationGone()
        {
            string name = Agent.NewName();
            using (var events = new Events(name))
            {
                var older = Agent.Connect();
                Agent.Online(older, name);
                var agent = Agent.Connect();
                Agent.Online(agent, name);
                // The station reconnected: its older connection closing leaves it online.
                older.Close();
                // Gives the listener time to act on the close; the older connection must raise no
                // log event and leave the name mapped.
                Thread.Sleep(300);
                Assert.Empty(events.Logs);
                Assert.True(Agent.Listener.socket_ht.Contains(name));

                agent.Close();

                // Closing the current connection raises an empty log entry, and the name leaves
                // socket_ht; Until polls because the removal can trail the event.
                Assert.Equal("", Agent.Next(events.Logs));
                Agent.Until(() => !Agent.Listener.socket_ht.Contains(name));
            }
        }

        [Fact]
        public void SendMessageWritesEachSettingToTheStation()
        {
            string name = Agent.NewName();
            using (var agent = Agent.Connect())
            {
                Agent.Online(agent, name);
                var state = (StateObject)Agent.Listener.socket_ht[name];

                Agent.Listener.Send_Message(state, 1, true);
                Agent.Listener.Send_Message(state, 2, false);
                Agent.Listener.Send_Message(state, 3, true);

                // Each Send_Message call writes one line, in call order, and also stores the value
                // on the state.
                var reader = new StreamReader(new NetworkStream(agent));
                Assert.Equal("IsAutoSwitchEnabled=true", reader.ReadLine());
                Assert.Equal("IsMacCloneEnabled=false", reader.ReadLine());
                Assert.Equal("IsEventLogEnabled=true", reader.ReadLine());
                Assert.True(state.is_auto_sw_enable);
                Assert.False(state.is_mac_clone_enable);
                Assert.True(state.is_log_enable);
            }
        }

        [Fact]
        public void TcpListenerRunReadsLogAndOnlineFramesFromOneSocket()
        {
            string name = Agent.NewName();
            // Evaluated only for the getter's effect; the value is discarded.
            _ = Agent.Folder;
            var server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            server.Start();
            try
            {
                using (var agent = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    agent.Connect(server.LocalEndpoint);
                    // This is the program's TcpListener, which wraps one accepted socket.
                    var run = new TcpListener(server.AcceptSocket());
                    var logs = new System.Collections.Generic.List<string>();
                    var added = new System.Collections.Generic.List<string>();
                    run.LogIncoming += (sender, e) => logs.Add(e.Content);
                    run.DockingStationModelAdded += (sender, e) => added.Add(e.ModelName);

                    agent.Send(Agent.Frame(1, "AB").Concat(Agent.Frame(2, name)).ToArray());
                    // Ending the send side closes the stream, so Run returns after both frames
                    // instead of waiting for more.
                    agent.Shutdown(SocketShutdown.Send);
                    run.Run();

                    Assert.Equal(new[] { "AB" }, logs);
                    Assert.Equal(new[] { name }, added);
                    // The stored address is the agent's own endpoint as the server sees it.
                    Assert.Equal(new[] { agent.LocalEndPoint.ToString() }, Agent.Addresses(name));
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
