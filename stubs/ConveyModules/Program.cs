// Stand-in for the roller-conveyor controller modules that ConveyMaintenance reads; it is not a
// device. It serves every module of a data file on the module's own (loopback) IP: Modbus TCP on
// port 502 (function 0x03), telnet on port 23 (the Ethernet port counters), and the UDP discovery
// on port 55555. The data file is read anew for each request, so a change shows at the next read.
//
// Data file, one module a line ('#' starts a comment):
//   serial IP revision subtype upstream-serial [address=value ...] [tP:0xKK=value ...]
// upstream-serial 0 links the module straight to the PC's switch; address=value sets a holding
// register (a register not given reads 0); tP:0xKK=value sets telnet counter KK (0x01..0x08) of
// Ethernet port P (1 or 2). Numbers are decimal or 0x hex.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ConveyModules
{
    class ModuleData
    {
        public uint Serial, Upstream;
        public string IP;
        public ushort Revision;
        public byte SubType;
        public Dictionary<int, ushort> Registers = new Dictionary<int, ushort>();
        /// <summary>Telnet counters by port (1, 2), then by key.</summary>
        public Dictionary<int, long>[] Counters = { null, new Dictionary<int, long>(), new Dictionary<int, long>() };
    }

    static class Program
    {
        static string dataFile;

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ConveyModules.exe <data file>");
                return 2;
            }
            dataFile = args[0];
            List<ModuleData> modules = Load();
            foreach (ModuleData m in modules)
            {
                Listen(m.IP, 502, ServeModbus);
                Listen(m.IP, 23, ServeTelnet);
            }
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 55555));
            Console.WriteLine("Serving " + modules.Count + " modules of " + dataFile);
            while (true)
            {
                IPEndPoint pc = null;
                byte[] request = udp.Receive(ref pc);
                foreach (byte[] answer in AnswerUdp(request))
                    udp.Send(answer, answer.Length, pc);
            }
        }

        static long Number(string text)
        {
            return text.StartsWith("0x") ? Convert.ToInt64(text.Substring(2), 16) : long.Parse(text);
        }

        static List<ModuleData> Load()
        {
            List<ModuleData> modules = new List<ModuleData>();
            foreach (string line in File.ReadAllLines(dataFile))
            {
                string[] f = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0) continue;
                ModuleData m = new ModuleData { Serial = (uint)Number(f[0]), IP = f[1], Revision = (ushort)Number(f[2]),
                                                SubType = (byte)Number(f[3]), Upstream = (uint)Number(f[4]) };
                foreach (string[] pair in f.Skip(5).Select(t => t.Split('=')))
                {
                    if (pair[0].StartsWith("t"))
                        m.Counters[pair[0][1] - '0'][(int)Number(pair[0].Substring(3))] = Number(pair[1]);
                    else
                        m.Registers[(int)Number(pair[0])] = (ushort)Number(pair[1]);
                }
                modules.Add(m);
            }
            return modules;
        }

        static ModuleData Find(Func<ModuleData, bool> match)
        {
            return Load().FirstOrDefault(match);
        }

        static void Listen(string ip, int port, Action<NetworkStream, string> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try { serve(client.GetStream(), ip); }
                            catch (IOException) { }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static bool ReadExactly(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length; )
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Modbus TCP: function 0x03 reads holding registers; any other request gets an exception
        /// answer (1 illegal function, 2 illegal address, 3 illegal count).
        /// </summary>
        static void ServeModbus(NetworkStream stream, string ip)
        {
            byte[] header = new byte[7];
            while (ReadExactly(stream, header))
            {
                byte[] pdu = new byte[Math.Max(0, (header[4] << 8 | header[5]) - 1)];
                if (!ReadExactly(stream, pdu)) return;
                ModuleData m = Find(d => d.IP == ip);
                if (m == null) return;

                int start = pdu.Length < 5 ? 0 : pdu[1] << 8 | pdu[2];
                int count = pdu.Length < 5 ? 0 : pdu[3] << 8 | pdu[4];
                byte[] answer;
                if (pdu.Length == 0 || pdu[0] != 0x03) answer = new byte[] { (byte)((pdu.Length == 0 ? 0 : pdu[0]) | 0x80), 1 };
                else if (count < 1 || count > 125) answer = new byte[] { 0x83, 3 };
                else if (start + count > 65536) answer = new byte[] { 0x83, 2 };
                else
                {
                    answer = new byte[2 + 2 * count];
                    answer[0] = 0x03;
                    answer[1] = (byte)(2 * count);
                    for (int i = 0; i < count; i++)
                    {
                        ushort value;
                        m.Registers.TryGetValue(start + i, out value);
                        answer[2 + 2 * i] = (byte)(value >> 8);
                        answer[3 + 2 * i] = (byte)value;
                    }
                }
                byte[] reply = new byte[7 + answer.Length];
                Array.Copy(header, reply, 4);
                reply[4] = (byte)((answer.Length + 1) >> 8);
                reply[5] = (byte)(answer.Length + 1);
                reply[6] = header[6];
                Array.Copy(answer, 0, reply, 7, answer.Length);
                stream.Write(reply, 0, reply.Length);
            }
        }

        /// <summary>
        /// Telnet: "1" or "2" answers that Ethernet port's counters, two head lines and then one
        /// "[x:0xNN] Name\tValue" line a counter; the connection stays open for the next request.
        /// </summary>
        static void ServeTelnet(NetworkStream stream, string ip)
        {
            byte[] buffer = new byte[256];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ModuleData m = Find(d => d.IP == ip);
                if (m == null) return;
                string command = Encoding.ASCII.GetString(buffer, 0, n).Trim();
                StringBuilder reply = new StringBuilder();
                if (command == "1" || command == "2")
                {
                    reply.Append("Ethernet port " + command + "\r\n-----------------\r\n");
                    for (int key = 1; key <= 8; key++)
                    {
                        long value;
                        m.Counters[command[0] - '0'].TryGetValue(key, out value);
                        reply.AppendFormat("[x:0x{0:X2}] Counter {0}\t{1}\r\n", key, value);
                    }
                }
                else reply.Append("Err: unknown command " + command + "\r\n");
                byte[] bytes = Encoding.ASCII.GetBytes(reply.ToString());
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// UDP discovery, little-endian: a ping (0x10) gets one 0x1F answer a module, a topology
        /// request (0x60) one 0x61 answer from the module whose serial it names.
        /// </summary>
        static IEnumerable<byte[]> AnswerUdp(byte[] request)
        {
            List<byte[]> answers = new List<byte[]>();
            if (request.Length >= 5 && request[0] == 0x10)
            {
                foreach (ModuleData m in Load())
                    answers.Add(new byte[] { 0x1F }.Concat(request.Skip(1).Take(4)).Concat(BitConverter.GetBytes(m.Serial))
                        .Concat(IPAddress.Parse(m.IP).GetAddressBytes()).Concat(BitConverter.GetBytes(m.Revision))
                        .Concat(new byte[] { m.SubType }).ToArray());
            }
            else if (request.Length >= 9 && request[0] == 0x60)
            {
                ModuleData m = Find(d => d.Serial == BitConverter.ToUInt32(request, 5));
                if (m != null)
                    answers.Add(new byte[] { 0x61 }.Concat(request.Skip(1).Take(8)).Concat(BitConverter.GetBytes(m.Upstream)).ToArray());
            }
            return answers;
        }
    }
}
