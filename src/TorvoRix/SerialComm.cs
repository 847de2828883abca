using System;
using System.Diagnostics;
using System.IO.Ports;

namespace TorvoRix
{
    /// <summary>
    /// Serial link to the press controller: 8 data bits, no parity, one stop bit. Errors are
    /// logged, not thrown.
    /// </summary>
    public class SerialComm
    {
        private SerialPort port;
        private int readTimeout;

        /// <summary>
        /// Opens portName at baudRate; timeout is the read timeout in milliseconds. A port that is
        /// already open is closed and opened again.
        /// </summary>
        public void Connect(string portName, int baudRate, int timeout)
        {
            Close();
            try
            {
                readTimeout = timeout;
                port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                port.Open();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SerialComm:Connect " + portName + " : " + ex.Message);
            }
        }

        public bool IsOpen()
        {
            return port != null && port.IsOpen;
        }

        public void Send(byte[] data, int length)
        {
            try
            {
                port.Write(data, 0, length);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SerialComm:Send : " + ex.Message);
            }
        }

        /// <summary>
        /// Waits at most the read timeout for one packet of length bytes, also when it arrives in
        /// parts. Returns the number of bytes read, 0 when nothing came in time.
        /// </summary>
        public int Receive(byte[] buffer, int length)
        {
            if (!IsOpen())
            {
                return 0;
            }

            int read = 0;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                while (read < length)
                {
                    int left = readTimeout - (int)watch.ElapsedMilliseconds;
                    if (left <= 0)
                    {
                        break;
                    }
                    port.ReadTimeout = left;
                    read += port.Read(buffer, read, length - read);
                }
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SerialComm:Receive : " + ex.Message);
            }
            return read;
        }

        public void Close()
        {
            if (IsOpen())
            {
                port.Close();
            }
        }
    }
}
