/*
 * Wraps one serial port for a text command protocol: strings are sent as one byte per character,
 * and replies are read back as raw byte arrays. The port opens in the constructor and stays open
 * until Close. Every sent frame is logged in hex to the COMLogger log.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using ALRELIA.GP.gpConfig;
using log4net;

namespace ALRELIA.GP.gpIsiDevice
{
    internal class RS232Port
    {
        private static readonly ILog log = LogManager.GetLogger("COMLogger");

        private SerialPort _sp = new SerialPort();

        /// <summary>
        /// Settings are 9600 baud, 8 data bits, no parity and one stop bit, with 1.5 s read and
        /// write timeouts. Open runs immediately, so a missing or busy port makes the constructor
        /// throw.
        /// </summary>
        internal RS232Port(string portName)
        {
            _sp.PortName = portName;
            _sp.BaudRate = 9600;
            _sp.Parity = Parity.None;
            _sp.StopBits = StopBits.One;
            _sp.DataBits = 8;
            _sp.ReadTimeout = 1500;
            _sp.WriteTimeout = 1500;
            _sp.Encoding = Encoding.Default;

            _sp.Open();
        }

        /// <summary>
        /// Encoding.Unicode gives two little-endian bytes per character. Keeping the even-indexed
        /// bytes keeps the low byte of each, so "AB" is sent as 0x41 0x42, and any character above
        /// 0xFF loses its high byte.
        /// </summary>
        internal void Send(string data)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(data);
            byte[] actualBytes = new byte[bytes.Length / 2];

            for (int actual = 0, idx = 0; actual < bytes.Length; actual += 2, idx++)
            {
                actualBytes[idx] = bytes[actual];
            }

            string hex = GetHexStringFrom(actualBytes);

            log.Debug("Sending " + hex + " to port " + _sp.PortName);
            _sp.Write(actualBytes, 0, actualBytes.Length);
        }

        /// <summary>
        /// Polls for respLen bytes: one sleep up front, then up to timeout + 1 more. With SleepTime
        /// 50 the limit is 5000 / 50 - 1 = 99, so polling stops after 100 sleeps, about 5 s;
        /// commands starting with H or C get 199, about 10 s. Whatever is buffered then is
        /// returned, which may be fewer or more bytes than respLen, or an empty array.
        /// </summary>
        internal byte[] Receive(string cmd, int respLen)
        {
            Thread.Sleep(Settings.SleepTime);
            int waits = 0;
            // default timeout wait 5 seconds incrementing based on the current sleep time setting
            int timeout = 5000 / Settings.SleepTime - 1;
            // use a little bit more time for these commands because they do some calibration/vibration
            // handle the timeout this way so that we know if we timed out or not
            if (cmd.StartsWith("H") || cmd.StartsWith("C"))
            {
                timeout = 10000 / Settings.SleepTime - 1;
            }
            while (_sp.BytesToRead < respLen)
            {
                Thread.Sleep(Settings.SleepTime);
                waits++;
                if (waits > timeout)
                {
                    break;
                }
            }      
            byte[] result = new byte[_sp.BytesToRead];
            if (_sp.BytesToRead != 0)
            {
                _sp.Read(result, 0, result.Length);
            }
          
               return result;
        }

        /// <summary>
        /// Blocks until a byte arrives or the 1.5 s read timeout passes; the mask keeps the low 8
        /// bits of the int result.
        /// </summary>
        internal byte ReceiveByte()
        {
            int i = _sp.ReadByte();
            return (byte) (i & 0xFF);
        }

        internal void Close()
        {
            _sp.Close();
        }

        internal string GetName()
        {
            return _sp.PortName;
        }

        /// <summary>
        /// BitConverter writes each byte as an uppercase hex pair and joins the pairs with hyphens,
        /// such as 41-42.
        /// </summary>
        private static string GetHexStringFrom(byte[] byteArray)
        {
            return BitConverter.ToString(byteArray);
        }
    }
}
