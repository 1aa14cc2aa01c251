// Stand-in for the game server's status answer, which can't be had here: a UDP responder on
// 127.0.0.1 port 2403 that answers the A2S_INFO query the way a Source-query server does, first
// with a challenge, then, to the query that carries it, with the server's info. The name, map,
// player counts and password flag come from its arguments.
//   GameServer <name> <map> <players> <max players> <password: 0 or 1>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class GameServer : IDisposable
    {
        public const int Port = 2403;
        static readonly byte[] Query = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(Encoding.ASCII.GetBytes("TSource Engine Query\0")).ToArray();
        readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
        readonly byte[] challenge = new byte[4];
        readonly byte[] info;

        static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("GameServer <name> <map> <players> <max players> <password: 0 or 1>");
                return 2;
            }
            using (new GameServer(args[0], args[1], int.Parse(args[2], CultureInfo.InvariantCulture),
                int.Parse(args[3], CultureInfo.InvariantCulture), args[4] == "1"))
            {
                Console.WriteLine("udp://127.0.0.1:" + Port + "  (Enter stops)");
                Console.ReadLine();
            }
            return 0;
        }

        public GameServer(string name, string map, int players, int maxPlayers, bool password)
        {
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(challenge);
            var reply = new MemoryStream();
            reply.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 }, 0, 6);
            foreach (string text in new[] { name, map, "Arma3", "Arma 3" })
                Text(reply, text);
            // App id, players, max players, bots, dedicated, Windows, visibility, VAC, version.
            reply.Write(new byte[] { 0, 0, (byte)players, (byte)maxPlayers, 0, (byte)'d', (byte)'w', (byte)(password ? 1 : 0), 1 }, 0, 9);
            Text(reply, "2.20");
            info = reply.ToArray();
            new Thread(Answer) { IsBackground = true }.Start();
        }

        static void Text(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            stream.Write(bytes, 0, bytes.Length);
        }

        void Answer()
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try { request = socket.Receive(ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (request.Length < Query.Length || !request.Take(Query.Length).SequenceEqual(Query))
                    continue;
                byte[] answer = request.Skip(Query.Length).SequenceEqual(challenge) ? info
                    : new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41 }.Concat(challenge).ToArray();
                socket.Send(answer, answer.Length, from);
            }
        }

        public void Dispose() { socket.Close(); }
    }
}
