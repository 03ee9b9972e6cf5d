// Stands in for the NModbus package, which the package registry here does not serve: a Modbus
// master that reads holding registers (function 03) over TCP or RTU framing.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using NModbus.Serial;

namespace NModbus
{
    public interface IModbusFactory
    {
        IModbusMaster CreateMaster(TcpClient client);
        IModbusMaster CreateRtuMaster(SerialPortAdapter adapter);
    }

    public interface IModbusMaster
    {
        ModbusTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    }

    /// <summary>
    /// Timeout in milliseconds for each read from the stream, and how often and how far apart a failed request is tried again.
    /// </summary>
    public class ModbusTransport
    {
        public int ReadTimeout = Timeout.Infinite;
        public int Retries;
        public int WaitToRetryMilliseconds;
    }

    public class ModbusFactory : IModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient client)
        {
            return new ModbusMaster(client.GetStream(), true);
        }

        public IModbusMaster CreateRtuMaster(SerialPortAdapter adapter)
        {
            return new ModbusMaster(adapter.Stream, false);
        }
    }

    /// <summary>
    /// Frames each request with an MBAP header for TCP, or with the slave address and CRC-16 for RTU.
    /// </summary>
    class ModbusMaster : IModbusMaster
    {
        readonly Stream stream;
        readonly bool tcp;
        ushort transactionId;

        public ModbusTransport Transport { get; } = new ModbusTransport();

        public ModbusMaster(Stream stream, bool tcp)
        {
            this.stream = stream;
            this.tcp = tcp;
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return Read(slaveAddress, startAddress, numberOfPoints);
                }
                catch (Exception) when (attempt < Transport.Retries)
                {
                    Thread.Sleep(Transport.WaitToRetryMilliseconds);
                }
            }
        }

        ushort[] Read(byte slave, ushort start, ushort count)
        {
            byte[] request = { slave, 3, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count };
            if (tcp)
            {
                transactionId++;
                request = new byte[] { (byte)(transactionId >> 8), (byte)transactionId, 0, 0, 0, 6 }.Concat(request).ToArray();
            }
            else
            {
                ushort crc = Crc(request, request.Length);
                request = request.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
            }
            stream.ReadTimeout = Transport.ReadTimeout;
            stream.Write(request);

            // The reply starts with the MBAP header or the slave address, then the function code
            // and either the byte count or the exception code.
            int prefix = tcp ? 7 : 1;
            byte[] head = new byte[prefix + 2];
            stream.ReadExactly(head);
            bool exception = head[prefix] == 0x83;
            byte[] data = new byte[(exception ? 0 : head[prefix + 1]) + (tcp ? 0 : 2)];
            stream.ReadExactly(data);
            byte[] reply = head.Concat(data).ToArray();
            bool fits = tcp
                ? reply[0] == request[0] && reply[1] == request[1] && reply[2] == 0 && reply[3] == 0 && reply[6] == slave
                : reply[0] == slave && Crc(reply, reply.Length - 2) == (reply[^2] | reply[^1] << 8);
            if (fits && exception)
            {
                throw new IOException($"Modbus exception {head[prefix + 1]} from slave {slave}");
            }
            if (!fits || head[prefix] != 3 || head[prefix + 1] != count * 2)
            {
                throw new IOException("Modbus reply does not fit the request");
            }
            ushort[] registers = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                registers[i] = (ushort)(data[2 * i] << 8 | data[2 * i + 1]);
            }
            return registers;
        }

        /// <summary>
        /// Modbus CRC-16 (polynomial 0xA001 reflected, start 0xFFFF) of the first length bytes.
        /// </summary>
        static ushort Crc(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }
    }
}
