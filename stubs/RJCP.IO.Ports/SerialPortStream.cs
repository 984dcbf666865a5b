//*******************************************************************************
// Replacement for the RJCP.IO.Ports serial-port package, which no registry here
// serves. It holds only the members that Usb.cs calls, each handed on to a
// System.IO.Ports.SerialPort. DataReceived is raised with this stream as sender.
//*******************************************************************************
using System;
using System.IO;
using System.Linq;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// RJCP's arguments carry an EventType; these carry nothing.
    /// </summary>
    public class SerialDataReceivedEventArgs : EventArgs { }

    /// <summary>
    /// Unlike the RJCP class, this derives from no Stream, so it cannot be passed where a Stream is
    /// expected.
    /// </summary>
    public class SerialPortStream
    {
        private readonly System.IO.Ports.SerialPort serial_port = new System.IO.Ports.SerialPort();

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public SerialPortStream()
        {
            serial_port.DataReceived += (sender, e) => DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
        }

        /// <summary>
        /// The system's port names, plus the COM* entries of the working directory (links to ttys).
        /// </summary>
        public static string[] GetPortNames()
        {
            // RJCP lists only the system's ports; this also lists the COM* files of the working
            // directory.
            return System.IO.Ports.SerialPort.GetPortNames()
                .Concat(Directory.GetFileSystemEntries(".", "COM*").Select(Path.GetFileName))
                .ToArray();
        }

        public string PortName { get { return serial_port.PortName; } set { serial_port.PortName = value; } }
        public int BaudRate { get { return serial_port.BaudRate; } set { serial_port.BaudRate = value; } }
        public int WriteTimeout { get { return serial_port.WriteTimeout; } set { serial_port.WriteTimeout = value; } }
        public int ReceivedBytesThreshold { get { return serial_port.ReceivedBytesThreshold; } set { serial_port.ReceivedBytesThreshold = value; } }
        public bool RtsEnable { get { return serial_port.RtsEnable; } set { serial_port.RtsEnable = value; } }
        public bool DtrEnable { get { return serial_port.DtrEnable; } set { serial_port.DtrEnable = value; } }
        public bool IsOpen { get { return serial_port.IsOpen; } }
        public int BytesToRead { get { return serial_port.BytesToRead; } }

        public void Open() { serial_port.Open(); }
        public void OpenDirect() { serial_port.Open(); }
        public void Close() { serial_port.Close(); }
        public void DiscardInBuffer() { serial_port.DiscardInBuffer(); }
        public void DiscardOutBuffer() { serial_port.DiscardOutBuffer(); }
        public int ReadByte() { return serial_port.ReadByte(); }
        public int Read(byte[] buffer, int offset, int count) { return serial_port.Read(buffer, offset, count); }
        public string ReadLine() { return serial_port.ReadLine(); }
        public void Write(byte[] buffer, int offset, int count) { serial_port.Write(buffer, offset, count); }
    }
}
