/*
 * Polls a game server over UDP and turns its info reply into a read-only snapshot of online state,
 * player counts, ping, name and map. QueryAsync gives all overlapping callers one shared in-flight
 * task. QueryServerAsync sends the prebuilt request and, if the server answers with a challenge,
 * resends once with the challenge appended. ReadInfo and ReadString then parse the reply. A
 * timeout, socket error or malformed packet yields the default offline instance instead of an
 * exception.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoVan
{
    internal sealed class ServerStatus
    {
        private const string Host = "play.example";
        private const int Port = 2403;
        private const int TimeoutMs = 3500;
        /// <summary>
        /// Built once at type initialisation: four 0xFF bytes, then the ASCII query text including
        /// its terminating zero byte.
        /// </summary>
        private static readonly byte[] InfoRequest = BuildRequest();
        private static readonly object Sync = new object();
        /// <summary>
        /// Guarded by Sync; holds the most recent query so overlapping callers can share it.
        /// </summary>
        private static Task<ServerStatus> active;
        public bool IsOnline { get; private set; }
        public int Players { get; private set; }
        public int MaxPlayers { get; private set; }
        public int Bots { get; private set; }
        public int PingMs { get; private set; }
        public bool PasswordRequired { get; private set; }
        public string Name { get; private set; }
        public string Map { get; private set; }
        /// <summary>
        /// Counts of -1 and empty strings mark an offline or unreadable result, and IsOnline stays
        /// false.
        /// </summary>
        private ServerStatus() { Players = MaxPlayers = Bots = PingMs = -1; Name = Map = string.Empty; }

        public static Task<ServerStatus> QueryAsync()
        {
            lock (Sync)
            {
                // A new query starts only if none has run yet or the last one has finished, so
                // callers arriving during a pending query get the same task and the same result.
                if (active == null || active.IsCompleted) active = QueryServerAsync();
                return active;
            }
        }

        private static byte[] BuildRequest()
        {
            byte[] text = Encoding.ASCII.GetBytes("TSource Engine Query\0");
            byte[] result = new byte[4 + text.Length];
            for (int i = 0; i < 4; i++) result[i] = 255;
            Buffer.BlockCopy(text, 0, result, 4, text.Length);
            return result;
        }

        private static async Task<ServerStatus> QueryServerAsync()
        {
            try
            {
                using (UdpClient client = new UdpClient(AddressFamily.InterNetwork))
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeoutMs))
                using (timeout.Token.Register(client.Close))
                {
                    client.Connect(Host, Port);
                    byte[] request = InfoRequest;
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        // The timer restarts on each attempt, so after a challenge the ping covers
                        // only the second round trip.
                        Stopwatch timer = Stopwatch.StartNew();
                        await client.SendAsync(request, request.Length).ConfigureAwait(false);
                        UdpReceiveResult result = await client.ReceiveAsync().ConfigureAwait(false);
                        int ping = (int)timer.ElapsedMilliseconds;
                        byte[] packet = result.Buffer;
                        // Four 0xFF bytes read as an Int32 give -1 in either byte order, so the
                        // header check does not depend on endianness.
                        if (packet.Length < 5 || BitConverter.ToInt32(packet, 0) != -1) break;
                        if (packet[4] == 0x49) return ReadInfo(packet, ping);
                        // A challenge is honoured only on the first attempt and only as a 9-byte
                        // packet (4 header bytes, 1 type byte, 4 challenge bytes); anything else
                        // ends the loop as offline.
                        if (packet[4] != 0x41 || packet.Length != 9 || attempt != 0) break;
                        // The retry request is the base query with the four challenge bytes
                        // packet[5..8] appended.
                        request = new byte[InfoRequest.Length + 4];
                        Buffer.BlockCopy(InfoRequest, 0, request, 0, InfoRequest.Length);
                        Buffer.BlockCopy(packet, 5, request, InfoRequest.Length, 4);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            return new ServerStatus();
        }

        private static ServerStatus ReadInfo(byte[] packet, int ping)
        {
            // Offset 6 skips the 4-byte header, the type byte and one further byte before the
            // first string.
            int offset = 6;
            string ignored;
            // Four zero-terminated strings are read in sequence, and only the first two are kept.
            // At least 10 bytes must remain after them: 9 fixed bytes are read below, plus at
            // least one byte for the final string's terminator.
            if (!ReadString(packet, ref offset, out string name) || !ReadString(packet, ref offset, out string map) ||
                !ReadString(packet, ref offset, out ignored) || !ReadString(packet, ref offset, out ignored) || packet.Length - offset < 10)
                return new ServerStatus();
            offset += 2;
            int players = packet[offset++], max = packet[offset++], bots = packet[offset++];
            offset += 2;
            bool password = packet[offset++] != 0;
            offset++;
            // The trailing string must also be zero-terminated, or the whole reply counts as
            // offline.
            if (!ReadString(packet, ref offset, out ignored)) return new ServerStatus();
            return new ServerStatus { IsOnline = true, Players = players, MaxPlayers = max, Bots = bots, PingMs = ping, Name = name, Map = map, PasswordRequired = password };
        }

        private static bool ReadString(byte[] packet, ref int offset, out string value)
        {
            value = null;
            // Returns false when no zero terminator remains, leaving value null. On success,
            // offset moves past the terminator; for example, bytes 'a','b',0 at offset 6 give "ab"
            // and a new offset of 9.
            if (offset >= packet.Length) return false;
            int end = Array.IndexOf(packet, (byte)0, offset);
            if (end < 0) return false;
            value = Encoding.UTF8.GetString(packet, offset, end - offset);
            offset = end + 1;
            return true;
        }
    }
}
