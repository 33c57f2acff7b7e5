using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TimeSync
{
    /// <summary>
    /// SNTP client (RFC 4330): asks one time server for the time over UDP port 123 and, when told
    /// to, sets the computer's clock to it. Every failure ends in an exception.
    /// </summary>
    class NTPClient
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private string host;

        public NTPClient(string host)
        {
            this.host = host;
        }

        /// <summary>
        /// Sends one request and works out the clock's offset from the request's and the reply's
        /// timestamps; sets the clock to the corrected UTC time when updateSystemTime is true.
        /// </summary>
        public void Connect(bool updateSystemTime)
        {
            byte[] reply;
            DateTime sent, received;
            using (UdpClient client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 5000;
                client.Connect(host, 123);
                byte[] request = new byte[48];
                request[0] = 0x1B; // leap indicator 0, version 3, mode 3 (client)
                sent = DateTime.UtcNow;
                WriteTimestamp(request, 40, sent);
                client.Send(request, request.Length);
                System.Net.IPEndPoint from = null;
                reply = client.Receive(ref from);
                received = DateTime.UtcNow;
            }
            if (reply.Length < 48 || (reply[0] & 7) != 4)
            {
                throw new InvalidOperationException("No server reply from " + host);
            }
            // offset = ((T2 - T1) + (T3 - T4)) / 2
            TimeSpan offset = TimeSpan.FromTicks(((ReadTimestamp(reply, 32) - sent) + (ReadTimestamp(reply, 40) - received)).Ticks / 2);
            if (updateSystemTime)
            {
                DateTime now = DateTime.UtcNow + offset;
                SYSTEMTIME time = new SYSTEMTIME
                {
                    wYear = (ushort)now.Year, wMonth = (ushort)now.Month, wDayOfWeek = (ushort)now.DayOfWeek,
                    wDay = (ushort)now.Day, wHour = (ushort)now.Hour, wMinute = (ushort)now.Minute,
                    wSecond = (ushort)now.Second, wMilliseconds = (ushort)now.Millisecond
                };
                if (!SetSystemTime(ref time))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }

        private static DateTime ReadTimestamp(byte[] data, int at)
        {
            ulong seconds = 0, fraction = 0;
            for (int i = 0; i < 4; i++)
            {
                seconds = (seconds << 8) | data[at + i];
                fraction = (fraction << 8) | data[at + 4 + i];
            }
            return Epoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
        }

        private static void WriteTimestamp(byte[] data, int at, DateTime time)
        {
            ulong ticks = (ulong)(time - Epoch).Ticks;
            ulong value = (ticks / TimeSpan.TicksPerSecond << 32) | ((ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond);
            for (int i = 7; i >= 0; i--, value >>= 8)
            {
                data[at + i] = (byte)value;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetSystemTime(ref SYSTEMTIME time);
    }
}
