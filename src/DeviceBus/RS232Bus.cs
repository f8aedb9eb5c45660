/*
 * Shares one serial port per port name and hands each chunk of bytes that arrives to
 * finishHandler's subscribers, always flagged as a response. GetInstance is the only way to get a
 * bus, and Connect must succeed before Send. One reply can reach subscribers split over several
 * events, so they must join the chunks themselves.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace DeviceBus
{
    public enum RS232CmdState
    {
        RS232_NORMAL,
        RS232_RESPONSED,
        RS232_ERROR,
        RS232_MONAD_ERROR
    }
    public delegate void OnRS232BusFinished(byte[] data, RS232CmdState state);

    /// <summary>
    /// One bus per serial port; raises finishHandler with each chunk of bytes read from it.
    /// </summary>
    public class RS232Bus
    {
        /// <summary>
        /// Keyed by port name alone, so a later GetInstance for the same port returns the cached
        /// bus with the first call's baudrate and parity.
        /// </summary>
        private static Dictionary<string, RS232Bus> buses = new Dictionary<string, RS232Bus>();
        private SerialPort port;
        public event OnRS232BusFinished finishHandler;

        private RS232Bus(string portName, int baudrate, Parity parity)
        {
            port = new SerialPort(portName, baudrate, parity);
            port.DataReceived += OnDataReceived;
        }

        /// <summary>
        /// connectstr is "port,baudrate,parity,address"; the bus uses the first three fields.
        /// </summary>
        public static RS232Bus GetInstance(string connectstr)
        {
            string[] ps = connectstr.Trim().Split(',');
            lock (buses)
            {
                if (!buses.ContainsKey(ps[0]))
                    buses[ps[0]] = new RS232Bus(ps[0], int.Parse(ps[1]), Enum.Parse<Parity>(ps[2]));
                return buses[ps[0]];
            }
        }
        public bool Connect()
        {
            try
            {
                // Any failure to open, such as a port that does not exist, comes back as false
                // instead of an exception.
                port.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool DisConnect()
        {
            port.Close();
            return true;
        }
        public bool Reconnect()
        {
            DisConnect();
            return Connect();
        }
        public void Send(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads only what is buffered at this moment; the rest of a frame still in transit
            // comes in a later event.
            byte[] data = new byte[port.BytesToRead];
            int n = port.Read(data, 0, data.Length);
            if (n > 0)
                finishHandler?.Invoke(data[..n], RS232CmdState.RS232_RESPONSED);
        }
        /// <summary>
        /// Gives uppercase hex pairs split by spaces, such as 5A 02 02, which is the form the tests
        /// compare frames in.
        /// </summary>
        public static string byte2str(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", " ");
        }
    }
}
