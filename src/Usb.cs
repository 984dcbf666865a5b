using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using RJCP.IO.Ports;

namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// This class represents com port singelton class which implemet the service
    /// communication interface. it is responsibe for exclusive open and close and
    /// read and write operations in order to implement atomic actions as required
    /// by serial port topoplogy.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public class Usb : CommunicationType
    {
        //******************************************************
        // Constants
        //******************************************************
        private const int MAX_CONNECTION_RETRY = 5;
        /// <summary>
        /// The write timeout is in milliseconds and is applied to the stream in the constructor.
        /// </summary>
        private const int WRITE_TIMEOUT = 5000;
        /// <summary>
        /// This value is copied into Robot_get_configuration_wait_time in the constructor.
        /// </summary>
        private const int ROBOT_GET_CONFIGURATION_WAIT_TIME = 120;

        //******************************************************
        // Global variabes
        //******************************************************
        public static SerialPortStream Serial_port_stream;
        /// <summary>
        /// The list is static, so all Usb instances share it. The Ports_name property reads and
        /// writes the same list.
        /// </summary>
        static List<String> ports_name;
        #region [Gets/Sets]
        public List<String> Ports_name
        {
            get
            {
                return ports_name;
            }
            set
            {
                ports_name = value;
            }
        }
        #endregion [Gets/Sets]

        //======================================================
        //======================================================
        /// <param name="incoming_byte_auto_reset_event"></param>
        /// <summary>
        /// This is a singelton wrapper of SerialPort class
        /// </summary>
        //======================================================
        //======================================================
        public Usb(AutoResetEvent incoming_byte_auto_reset_event)
        {
            // Serial_port_stream is static, so each new Usb replaces the stream that earlier
            // instances use.
            Serial_port_stream = new SerialPortStream();
            // The cyclic index starts at zero. Incoming_Handler then wraps it over
            // Incomming_buffer.
            Receive_buffer_cyclic_index = 0;
            Serial_port_stream.WriteTimeout = WRITE_TIMEOUT;
            // A threshold of 1 raises DataReceived for every byte.
            Serial_port_stream.ReceivedBytesThreshold = 1;
            // The handler is attached before any open, so bytes are caught from the moment the
            // port opens.
            Serial_port_stream.DataReceived += new EventHandler<SerialDataReceivedEventArgs>(Incoming_Handler);
            Communication_port = Serial_port_stream;
            Incoming_byte_auto_reset_event = incoming_byte_auto_reset_event;
            Robot_get_configuration_wait_time = ROBOT_GET_CONFIGURATION_WAIT_TIME;
            // The buffer length must equal COM_INCOMING_BUFFER_BYTES_NUMBER_MAX, because the
            // handler wraps its index by that value.
            Incomming_buffer = new byte[COM_INCOMING_BUFFER_BYTES_NUMBER_MAX];

            // The port list comes from WMI once, at construction. Devices plugged in later are
            // missing until it is read again.
            Ports_name = Get_available_port_names();
            //Manager comport names update
            Manager.Publish(new Events.ServerSettingEvent
            {
                Server_com_ports = Ports_name
            });
        }

        //======================================================
        //======================================================
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <summary>
        /// This method is the event handler for raw data read event (char)
        /// </summary>
        //======================================================
        //======================================================
        public void Incoming_Handler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPortStream Current_Port_Stream = sender as SerialPortStream;
                // Bytes are drained one at a time until the stream is empty or closes. Each byte
                // signals the waiting reader.
                while (Current_Port_Stream.IsOpen && Current_Port_Stream.BytesToRead > 0)
                {
                    Incomming_buffer[Receive_buffer_cyclic_index] = (byte)Current_Port_Stream.ReadByte();
                    // The index wraps. With a maximum of 4, for example, indexes run 0,1,2,3,0,
                    // and unread old bytes are overwritten.
                    Receive_buffer_cyclic_index =
                                                (Receive_buffer_cyclic_index + 1) %
                                                COM_INCOMING_BUFFER_BYTES_NUMBER_MAX;
                    // The event is set once per byte, but an AutoResetEvent holds no count.
                    // Several quick Sets wake one waiter only once.
                    Incoming_byte_auto_reset_event.Set();
                    // The firmware programmer's receive loop waits on its own event.
                    Incoming_byte_software_programmer_auto_reset_event?.Set();
                }
            }
            catch (Exception) { }
        }

        //======================================================
        //======================================================
        /// <summary>
        /// try to open the communuication node.
        /// </summary>
        /// <returns>SUCC/!SUCC</returns>
        //======================================================
        //======================================================
        public override bool Try_open()
        {
            // An already open port is reported as success without reopening it.
            if (Is_open()) return true;
            //if server com is none dont try reopen
            if (Serial_port_stream.PortName != "None")
            {
                // "None" means no port is chosen, so no open is tried and false is returned.
                return Open(MAX_CONNECTION_RETRY);
            }
            return false;
        }

        //======================================================
        //======================================================
        /// <summary>
        /// This method open the communication port
        /// </summary>
        /// <param name="max_connection_retries">maximum retries number to open</param>
        /// <param name="send_user_message"></param>
        /// <returns>SUCC/!SUCC</returns>
        //======================================================
        //======================================================
        public override bool Open(int max_connection_retry = MAX_CONNECTION_RETRY, bool send_user_message = false)
        {
            //if optimization it is a typical case 
            if (Serial_port_stream.IsOpen)
            {
                return true;
            }

            //verify the preset com/serialnumber is available in case not exit
            //return false
            for (int i = 0; i < max_connection_retry; i++)
            {
                try
                {
                    // If the named port is not among the system ports, the method returns false at
                    // once with no retry.
                    if (!SerialPortStream.GetPortNames().Any(port => port == Serial_port_stream.PortName))
                    {
                        return false;
                    }
                    // OpenDirect opens the port. Only a throw leads to another try, up to
                    // max_connection_retry times.
                    Serial_port_stream.OpenDirect();
                    // The first open that does not throw ends the loop, whether or not IsOpen is
                    // then true.
                    return Serial_port_stream.IsOpen;
                }
                catch (Exception error)
                {
                    Manager.Catch_exception(error, "Open");
                }
            }

            // This is reached only when every try threw, or when the retry count is zero or less.
            return false;
        }

        //======================================================
        //======================================================
        /// <param name="caller_name">Added for debug prposes in order to be able
        /// to fin out who called .Close()</param>
        /// <summary>
        /// Close the communication port
        /// </summary>
        /// <returns>SUCC/!SUCC</returns>
        //======================================================
        //======================================================
        public override bool Close([CallerMemberName]
                                   string caller_name = null)
        {
            // Closing a port that is already closed counts as success.
            if (!Serial_port_stream.IsOpen) return true;
            int i = 0;
            // Only exceptions increase i. If PortName is "None", nothing throws and i never
            // changes, so the loop never ends.
            while (i < 4)
            {
                try
                {
                    //Try attempt only if a port is set.
                    if (Serial_port_stream.PortName != "None")
                    {
                        Serial_port_stream.DiscardInBuffer();
                        Serial_port_stream.Close();
                        // After a close that works, IsOpen is false, so a good close returns true
                        // here.
                        return !Serial_port_stream.IsOpen;
                    }
                }
                catch (Exception error)
                {
                    i++;
                    Manager.Catch_exception(error, "Close");
                }
            }
            return false;
        }        

        //======================================================
        //======================================================
        /// <param name="port_name"></param>
        /// 
        /// <summary>
        /// This method update the port name
        /// </summary>
        //======================================================
        //======================================================
        public override void Update_port_name(string port_name)
        {
            // An open port is closed before the rename and reopened afterwards under the new name.
            // A failed reopen throws to the caller.
            if (Serial_port_stream.IsOpen)
            {
                Serial_port_stream.Close();
                Serial_port_stream.PortName = port_name;
                Serial_port_stream.Open();
            }
            else
            {
                Serial_port_stream.PortName = port_name;
            }
        }

        //======================================================
        //======================================================
        /// <returns>available ports names</returns>
        /// <summary>
        /// this method return the port names that is coupled to the robot
        /// </summary>
        //======================================================
        //======================================================
        public override List<String> Get_available_port_names()
        {
            List<String> ports = new List<String>();
            // This is the WMI query for Plug and Play devices in the Ports device class.
            ManagementObjectSearcher device_searcher = new ManagementObjectSearcher(@"root\cimv2", @"SELECT * FROM Win32_PnPEntity WHERE ClassGuid=""{4d36e978-e325-11ce-bfc1-08002be10318}""");
            foreach (ManagementObject device in device_searcher.Get())
            {

                // Only devices whose caption contains "STMicro" are kept as robot ports.
                if (device["Caption"].ToString().Contains("STMicro"))
                {
                    // If a matching caption has no "(COM", index is -1 and the Substring below
                    // returns most of the caption instead of a port name.
                    var index = device["Caption"].ToString().IndexOf("(COM");
                    // The text between "(" and the last character is kept. For "STMicro ...
                    // (COM7)", this gives "COM7".
                    ports.Add(device["Caption"].ToString().Substring(index + 1, device["Caption"].ToString().Length - index - 2));
                }

            }
            return ports;
        }

        //======================================================
        //======================================================
        /// <param name="baudrate"></param>
        /// <summary>
        /// This method update the port baudrate
        /// </summary>
        //======================================================
        //======================================================
        public override void Update_port_baudrate(int baudrate)
        {
            // As with the port name, an open port is closed, changed and reopened so the new baud
            // rate takes effect.
            if (Serial_port_stream.IsOpen)
            {
                Serial_port_stream.Close();
                Serial_port_stream.BaudRate = baudrate;
                Serial_port_stream.Open();
            }
            else
            {
                Serial_port_stream.BaudRate = baudrate;
            }
        }

        //======================================================
        //======================================================
        /// <param name="port_name"></param>
        /// <returns>SUCC/!SUCC</returns>
        /// <summary>
        /// Set the port name and the default baud rate.
        /// </summary>
        //======================================================
        //======================================================
        public override bool Update_port_parameters(string port_name,GlobalVariables.DeviceType device_type, GlobalVariables.RobotType robot_type)
        {
            // Device and robot type are ignored, and the baud rate is always 57600.
            return Update_port_parameters(port_name, 57600);
        }

        //======================================================
        //======================================================
        /// <param name="port_name"></param>
        /// <param name="baud_rate"></param>
        /// <returns>SUCC/!SUCC</returns>
        /// <summary>
        /// Set the port name and baud rate (it is used in Brushcut case)
        /// </summary>
        //======================================================
        //======================================================
        public override bool Update_port_parameters(string port_name, int baud_rate)
        {
            try
            {
                // Nothing changes if both values already match, and false is returned. So false
                // means either "no change" or "failed".
                if (port_name != Serial_port_stream.PortName || baud_rate != Serial_port_stream.BaudRate)
                {
                    if (Serial_port_stream.IsOpen)
                    {
                        // The port is left closed after the change. The caller must reopen it, for
                        // example through Try_open.
                        Serial_port_stream.Close();
                    }
                    Serial_port_stream.PortName = port_name;
                    Serial_port_stream.BaudRate = baud_rate;
                    return true;
                }
                return false;//in case same port and baud rate
            }
            catch (Exception)
            {
                return false;
            }
        }

        //======================================================
        //======================================================
        /// <param name="packet_to_send"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns>SUCC/!SUCC Write succeed</returns>
        /// <summary>
        /// This method will attempt to write "packet to send" buffer to the
        /// communication port.
        /// </summary>
        //======================================================
        //======================================================
        public override bool Write(byte[] packet_to_send,
                                    int offset,
                                    int count)
        {
            try
            {
                if (Is_open())
                {
                    Serial_port_stream.Write(packet_to_send,
                                            offset,
                                            count);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // After a failed write the port is closed, so the next Try_open opens it again.
                Manager.Catch_exception(e, "Write");
                // This Close call has no argument, so CallerMemberName records "Write" as the
                // caller.
                if (Serial_port_stream.IsOpen) Close();
                return false;
            }
        }

        //======================================================
        //======================================================
        /// <returns>SUCC/!SUCC(open/!open)</returns>
        /// <summary>
        /// This method indicate if the communiation port is open
        /// </summary>
        //======================================================
        //======================================================
        public override bool Is_open()
        {
            if (Serial_port_stream != null)
                return Serial_port_stream.IsOpen;
            return false;
        }

        //======================================================
        //======================================================
        /// <returns>SUCC/!SUCC((open and empty)/!(open and empty))</returns>
        /// <summary>
        /// This method indication if the buffer is empty. 
        /// </summary>
        //======================================================
        //======================================================
        public override bool Is_buffer_empty()
        {
            if (Serial_port_stream.IsOpen)
            {
                // A closed port counts as empty.
                return Serial_port_stream.BytesToRead <= 0;
            }
            return true;
        }

        //======================================================
        //======================================================
        /// <returns>the buffer with the bytes that were read</returns>
        /// <summary>
        /// This method read all the buffer
        /// </summary>
        //======================================================
        //======================================================
        public override byte[] Read_all()
        {
            Stopwatch stopwatch = new Stopwatch();
            // The buffer is always COM_INCOMING_BUFFER_BYTES_NUMBER_MAX long. Bytes past offset
            // stay zero, so the caller cannot tell how many are real.
            byte[] buffer = new byte[COM_INCOMING_BUFFER_BYTES_NUMBER_MAX];
            var timeout = 2000;
            var offset = 0;
            var count = 0;
            stopwatch.Start();
            // Reading stops once the stream is empty, the buffer is full or two seconds have
            // passed, whichever is first.
            while (Serial_port_stream.BytesToRead > 0 && offset < buffer.Length && (stopwatch.ElapsedMilliseconds < timeout))
            {
                // No more is asked for than the buffer has room left.
                count = Math.Min(Serial_port_stream.BytesToRead, buffer.Length - offset);
                // Offset moves by the bytes Read really gave.
                offset += Serial_port_stream.Read(buffer, offset, count);
            }
            stopwatch.Restart();
            stopwatch.Stop();
            return buffer;
        }

        //======================================================
        //======================================================
        /// <returns>the byte that was read</returns>
        /// <summary>
        /// This method read one(1) byte in FIFO order
        /// </summary>
        //======================================================
        //======================================================
        public override byte Read_byte()
        {
            // ReadByte returns -1 at end of stream, and byte.Parse then throws.
            return byte.Parse(Serial_port_stream.ReadByte().ToString());
        }

        //======================================================
        //======================================================
        /// <summary>
        /// This method discard the com port buffer of incoming (receive) data bytes
        /// </summary>
        //======================================================
        //======================================================
        public override void Discard_in_buffer()
        {
            if (Serial_port_stream.IsOpen)
            {
                Serial_port_stream.DiscardInBuffer();
            }
        }

        //======================================================
        //======================================================
        /// <summary>
        /// This method discard the com port buffer of outgoing (transmit) data bytes
        /// </summary>
        //======================================================
        //======================================================
        public void Discard_out_buffer()
        {
            if (Serial_port_stream.IsOpen)
            {
                Serial_port_stream.DiscardOutBuffer();
            }
        }

        //======================================================
        //======================================================
        /// <returns>the baud rate of the port</returns>
        /// <summary>
        /// This method return the baud rate
        /// </summary>
        //======================================================
        //======================================================
        public int Baud_rate()
        {
            return Serial_port_stream.BaudRate;
        }

        //======================================================
        //======================================================
        /// <returns>number of bytes to read</returns>
        /// <summary>
        /// This method return the number of bytes to read at the com port 
        /// buffer.
        /// </summary>
        //======================================================
        //======================================================
        public override int Bytes_to_read()
        {
            return Serial_port_stream.BytesToRead;
        }

        //======================================================
        //======================================================
        /// <returns>the string that was read</returns>
        /// <summary>
        /// This method read a string (the buffer lis direct to string)
        /// </summary>
        //======================================================
        //======================================================
        public string Read_line()
        {
            // ReadLine blocks until a newline arrives, or until the stream's read timeout passes.
            return Serial_port_stream.ReadLine();
        }

        //======================================================
        //======================================================
        /// <param name="status">true: enable false: disable</param>
        /// <summary>
        /// This method enable disable the com port RTS  bit
        /// </summary>
        //======================================================
        //======================================================
        public void Rts_enable(bool status)
        {
            Serial_port_stream.RtsEnable = status;
        }

        //======================================================
        //======================================================
        /// <param name="status">true: enable false: disable</param>
        /// <summary>
        /// This method enable disable the com port DTR  bit
        /// </summary>
        //======================================================
        //======================================================
        public override void Dtr_enable(bool status)
        {
            Serial_port_stream.DtrEnable = status;
        }
    }
}
