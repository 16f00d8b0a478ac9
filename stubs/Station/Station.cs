/*
 * Stand-in for the field station (the device) that Device talks to. A plain one: it measures
 * nothing, and keeps one flat memory, all zero at start: 65536 holding registers (functions 3, 4,
 * 6, 16), 65536 coils (1, 5, 15; function 2 reads the same bits), and file records as one run of
 * words where page p, offset o is word p*32768+o (0x14, 0x15). It answers every Modbus RTU frame
 * with a good CRC-16/Modbus, whatever the station number, and ignores frames with a bad one.
 * A connection may send raw frames, or the gateway's text "send <clientId> <hex>", answered
 * "rev\t<hex>" for its own clientId and "err\t<reason>" for any other.
 * Run: mono stubs/Station/bin/Debug/net48/Station.exe [port] [clientId]   (5020 station1)
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Station
{
    public class Station
    {
        readonly ushort[] registers = new ushort[65536];
        readonly bool[] coils = new bool[65536];
        readonly Dictionary<long, ushort> file = new Dictionary<long, ushort>();
        readonly string clientId;
        readonly TcpListener listener;

        public int Port { get; }

        Station(int port, string clientId)
        {
            this.clientId = clientId;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Listens on 127.0.0.1:port (0 takes a free one) and serves each connection on its own thread.</summary>
        public static Station Start(int port, string clientId = "station1")
        {
            var station = new Station(port, clientId);
            new Thread(station.Accept) { IsBackground = true }.Start();
            return station;
        }

        public void Stop() => listener.Stop();

        static void Main(string[] args)
        {
            var station = Start(args.Length > 0 ? int.Parse(args[0]) : 5020, args.Length > 1 ? args[1] : "station1");
            Console.WriteLine("listening on 127.0.0.1:" + station.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static ushort Crc(byte[] data, int size)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < size; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>The whole length of the request frame that starts the buffer, or 0 while too little is known.</summary>
        static int FrameLength(List<byte> f)
        {
            if (f.Count < 2) return 0;
            switch (f[1])
            {
                case 1: case 2: case 3: case 4: case 5: case 6: return 8;
                case 15: case 16: return f.Count < 7 ? 0 : 9 + f[6];
                case 0x14: case 0x15: return f.Count < 3 ? 0 : 5 + f[2];
                default: return f.Count;
            }
        }

        void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var pending = new List<byte>();
            var chunk = new byte[4096];
            using (client)
            {
                while (true)
                {
                    int n;
                    try { n = stream.Read(chunk, 0, chunk.Length); }
                    catch (Exception) { return; }
                    if (n <= 0) return;
                    pending.AddRange(chunk.Take(n));
                    byte[] reply = pending.Count >= 5 && Encoding.ASCII.GetString(pending.Take(5).ToArray()) == "send " ? Gateway(pending) : Raw(pending);
                    if (reply != null) stream.Write(reply, 0, reply.Length);
                }
            }
        }

        byte[] Raw(List<byte> pending)
        {
            int length = FrameLength(pending);
            if (length == 0 || pending.Count < length) return null;
            byte[] frame = pending.Take(length).ToArray();
            pending.Clear();
            return Answer(frame);
        }

        byte[] Gateway(List<byte> pending)
        {
            string[] parts = Encoding.ASCII.GetString(pending.ToArray()).Split(new[] { ' ' }, 3);
            if (parts.Length < 3) return null;
            var frame = new List<byte>();
            for (int i = 0; i + 1 < parts[2].Length; i += 2)
            {
                frame.Add(Convert.ToByte(parts[2].Substring(i, 2), 16));
            }
            int length = FrameLength(frame);
            if (length == 0 || frame.Count < length) return null;
            pending.Clear();
            if (parts[1] != clientId) return Encoding.ASCII.GetBytes("err\t" + parts[1] + " is not connected");
            byte[] reply = Answer(frame.Take(length).ToArray());
            if (reply == null) return null;
            return Encoding.ASCII.GetBytes("rev\t" + string.Concat(reply.Select(b => b.ToString("X2"))));
        }

        /// <summary>Carries out one request frame and builds its reply, or null for a frame with a bad CRC.</summary>
        byte[] Answer(byte[] f)
        {
            if (f.Length < 4 || Crc(f, f.Length - 2) != (f[f.Length - 2] | f[f.Length - 1] << 8)) return null;
            int Word(int at) => f[at] << 8 | f[at + 1];
            var reply = new List<byte> { f[0], f[1] };
            lock (registers)
            {
                switch (f[1])
                {
                    case 1:
                    case 2:
                        {
                            int start = Word(2), count = Word(4);
                            var bits = new byte[(count + 7) / 8];
                            for (int i = 0; i < count; i++)
                            {
                                if (coils[(start + i) & 0xFFFF]) bits[i / 8] |= (byte)(1 << (i % 8));
                            }
                            reply.Add((byte)bits.Length);
                            reply.AddRange(bits);
                            break;
                        }
                    case 3:
                    case 4:
                        {
                            int start = Word(2), count = Word(4);
                            reply.Add((byte)(count * 2));
                            for (int i = 0; i < count; i++)
                            {
                                ushort v = registers[(start + i) & 0xFFFF];
                                reply.Add((byte)(v >> 8));
                                reply.Add((byte)v);
                            }
                            break;
                        }
                    case 5:
                        // This stub turns the coil on whenever the first value byte is 0xFF,
                        // ignores the second byte, and treats any other value as off. Modbus
                        // accepts only 0xFF00 or 0x0000 and answers any other value with exception
                        // code 3.
                        coils[Word(2)] = f[4] == 0xFF;
                        reply.AddRange(f.Skip(2).Take(4));
                        break;
                    case 6:
                        registers[Word(2)] = (ushort)Word(4);
                        reply.AddRange(f.Skip(2).Take(4));
                        break;
                    case 15:
                    case 16:
                        {
                            int start = Word(2), count = Word(4);
                            for (int i = 0; i < count; i++)
                            {
                                if (f[1] == 15) coils[(start + i) & 0xFFFF] = (f[7 + i / 8] & (1 << (i % 8))) != 0;
                                else registers[(start + i) & 0xFFFF] = (ushort)Word(7 + i * 2);
                            }
                            reply.AddRange(f.Skip(2).Take(4));
                            break;
                        }
                    case 0x14:
                        {
                            // This stub reads only the first sub-request of the frame, although
                            // FrameLength takes the whole frame. Modbus allows several
                            // sub-requests in one read, each answered in turn.
                            long at = (long)Word(4) * 32768 + Word(6);
                            int count = Word(8);
                            reply.AddRange(new[] { (byte)(count * 2 + 2), (byte)(count * 2 + 1), (byte)6 });
                            for (int i = 0; i < count; i++)
                            {
                                file.TryGetValue(at + i, out ushort v);
                                reply.Add((byte)(v >> 8));
                                reply.Add((byte)v);
                            }
                            break;
                        }
                    case 0x15:
                        {
                            long at = (long)Word(4) * 32768 + Word(6);
                            int count = Word(8);
                            for (int i = 0; i < count; i++)
                            {
                                file[at + i] = (ushort)Word(10 + i * 2);
                            }
                            // This stub replies with only the byte count, reference type and file
                            // number, and writes only the first sub-request. Modbus answers a
                            // write-file-record request with an echo of the whole request.
                            reply.AddRange(f.Skip(2).Take(4));
                            break;
                        }
                    default:
                        reply[1] |= 0x80;
                        reply.Add(1);
                        break;
                }
            }
            ushort crc = Crc(reply.ToArray(), reply.Count);
            reply.Add((byte)crc);
            reply.Add((byte)(crc >> 8));
            return reply.ToArray();
        }
    }
}
