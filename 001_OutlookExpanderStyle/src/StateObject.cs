/*
 * Holds one client connection's socket, receive buffer and frame-parser state, kept across
 * ReadCallback calls, plus the settings Send_Message last sent to that client.
 */
using System.Net.Sockets;
using System.Text;
/*
 * @ 2018/05/04
 * defined some variable of receive thread.
 */
namespace OutlookExpanderStyle
{
    public class StateObject
    {
        public Socket workSocket = null;
        public const int BufferSize = 1024;
        public byte[] data = new byte[BufferSize];
        /// <summary>
        /// Type of the frame in progress, 1 or 2; 0 means idle and waiting for a start byte.
        /// </summary>
        public short string_start = 0;
        public uint string_index = 0;
        public int length = 0;
        public int checksum = 0;
        public int client_checksum = 0;
        public int client_inv_checksum = 0;
        public StringBuilder sb = new StringBuilder();
        public byte[] string_send = new byte[BufferSize * 2];
        public string name = null;
        public bool is_auto_sw_enable = false;
        public bool is_mac_clone_enable = false;
        public bool is_log_enable = false;
    }
}
