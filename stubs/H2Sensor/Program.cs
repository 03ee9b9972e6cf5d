// Stands in for the hydrogen sensor: a Modbus TCP slave on 127.0.0.1 that answers function 03
// (read holding registers) for any slave address from a table of holding registers.
// Arguments: [port] address=value ...; lines address=value on standard input change the table.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace H2Sensor
{
    class Program
    {
        static readonly ConcurrentDictionary<ushort, ushort> registers = new ConcurrentDictionary<ushort, ushort>();

        static void Main(string[] args)
        {
            string port = args.FirstOrDefault(arg => !arg.Contains('=')) ?? "502";
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
            listener.Start();
            Console.WriteLine($"Listening on {listener.LocalEndpoint}");
            foreach (string arg in args.Where(arg => arg.Contains('=')))
            {
                Set(arg);
            }
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Set(line);
                }
            }) { IsBackground = true }.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (Exception)
                    {
                        // The client left or sent a broken frame: take the next one.
                    }
                }
            }
        }

        static void Set(string change)
        {
            string[] parts = change.Split('=');
            if (parts.Length == 2 && ushort.TryParse(parts[0], out ushort address) && ushort.TryParse(parts[1], out ushort value))
            {
                registers[address] = value;
                Console.WriteLine($"{address}={value}");
            }
            else
            {
                Console.WriteLine($"Ignored '{change}': expected address=value");
            }
        }

        /// <summary>
        /// Answers one client's requests until it leaves.
        /// </summary>
        static void Serve(NetworkStream stream)
        {
            byte[] head = new byte[7];
            while (true)
            {
                // MBAP header: transaction id, protocol id, length of unit id and PDU, unit id.
                stream.ReadExactly(head);
                byte[] pdu = new byte[(head[4] << 8 | head[5]) - 1];
                stream.ReadExactly(pdu);
                byte[] answer = Answer(pdu);
                byte[] reply = head.Take(4).Concat(new[] { (byte)((answer.Length + 1) >> 8), (byte)(answer.Length + 1), head[6] }).Concat(answer).ToArray();
                stream.Write(reply);
            }
        }

        static byte[] Answer(byte[] pdu)
        {
            if (pdu.Length != 5 || pdu[0] != 3)
            {
                return new byte[] { (byte)(pdu[0] | 0x80), 1 };
            }
            int start = pdu[1] << 8 | pdu[2];
            int count = pdu[3] << 8 | pdu[4];
            List<byte> answer = new List<byte>() { 3, (byte)(2 * count) };
            for (int address = start; address < start + count; address++)
            {
                if (!registers.TryGetValue((ushort)address, out ushort value))
                {
                    return new byte[] { 0x83, 2 };
                }
                answer.Add((byte)(value >> 8));
                answer.Add((byte)value);
            }
            return answer.ToArray();
        }
    }
}
