// Stands in for the NModbus.Serial package, which the package registry here does not serve.
using System.IO;
using System.IO.Ports;

namespace NModbus.Serial
{
    /// <summary>
    /// Hands an open serial port's stream to an RTU master.
    /// </summary>
    public class SerialPortAdapter
    {
        internal readonly Stream Stream;

        public SerialPortAdapter(SerialPort serialPort)
        {
            Stream = serialPort.BaseStream;
        }
    }
}
