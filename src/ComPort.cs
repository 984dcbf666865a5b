/*
 * Wraps a System.IO.Ports.SerialPort as a CommunicationType link. The constructor hooks
 * Incoming_Handler to DataReceived, and that handler copies every received byte into the shared
 * Incomming_buffer at Receive_buffer_cyclic_index and sets the wake events; this is how the
 * receive thread in RobotAPI gets its data. Opening goes through Try_open or Open with retries,
 * and writes fail instead of opening the port. Update_port_parameters closes the port on any
 * change, so a caller must open it again afterward.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// This class represents a com port link over System.IO.Ports.SerialPort. It fills
    /// the cyclic receive buffer the way Usb does; BLE builds on it.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public class ComPort : CommunicationType
    {
        //******************************************************
        // Constants
        //******************************************************
        private const int MAX_CONNECTION_RETRY = 5;
        /// <summary>
        /// Milliseconds; a Write that cannot finish in this time throws, and Write catches that and
        /// returns false.
        /// </summary>
        private const int WRITE_TIMEOUT = 5000;
        /// <summary>
        /// Used by the device-type overload of Update_port_parameters, which is the overload the
        /// RobotAPI constructor calls.
        /// </summary>
        private const int DEFAULT_BAUD_RATE = 57600;

        //******************************************************
        // Global variabes
        //******************************************************
        public SerialPort Serial_port;

        //======================================================
        //======================================================
        /// <param name="incoming_byte_auto_reset_event"></param>
        /// <summary>
        /// The handler is attached before any open, so bytes are caught from the moment
        /// the port opens.
        /// </summary>
        //======================================================
        //======================================================
        public ComPort(AutoResetEvent incoming_byte_auto_reset_event)
        {
            Serial_port = new SerialPort();
            Serial_port.WriteTimeout = WRITE_TIMEOUT;
            Serial_port.DataReceived += Incoming_Handler;
            Communication_port = Serial_port;
            Incoming_byte_auto_reset_event = incoming_byte_auto_reset_event;
            // 1024 bytes; the handler wraps its write index on this size, and the reader in
            // RobotAPI wraps its read index on the same constant.
            Incomming_buffer = new byte[COM_INCOMING_BUFFER_BYTES_NUMBER_MAX];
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
        public virtual void Incoming_Handler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort current_port = sender as SerialPort;
            // Drains every byte already queued, because one DataReceived event can stand for
            // several bytes; IsOpen is checked on each pass, so a port closed meanwhile ends the
            // loop.
            while (current_port.IsOpen && current_port.BytesToRead > 0)
            {
                Incomming_buffer[Receive_buffer_cyclic_index] = (byte)current_port.ReadByte();
                // Wraps the write index: at index 1023 the byte goes to slot 1023 and the index
                // becomes 0.
                Receive_buffer_cyclic_index = (Receive_buffer_cyclic_index + 1) % COM_INCOMING_BUFFER_BYTES_NUMBER_MAX;
                // Set once per byte; an AutoResetEvent folds repeated sets into one wake, and the
                // reader then consumes everything up to the index.
                Incoming_byte_auto_reset_event.Set();
                // The firmware updater's event is only set when something has assigned it.
                Incoming_byte_software_programmer_auto_reset_event?.Set();
            }
        }

        public override bool Try_open()
        {
            if (Is_open()) return true;
            // "None" is the name the RobotAPI constructor uses when no port was found; the check
            // skips the retries for that name.
            return Serial_port.PortName != "None" && Open(MAX_CONNECTION_RETRY);
        }

        public override bool Open(int max_connection_retry = MAX_CONNECTION_RETRY, bool send_user_message = false)
        {
            // Stops at the first success or after max_connection_retry failed attempts, with no
            // pause between them; a count of 0 makes no attempt and just reports the current
            // state.
            for (int i = 0; i < max_connection_retry && !Serial_port.IsOpen; i++)
            {
                try
                {
                    Serial_port.Open();
                }
                catch (Exception error)
                {
                    // Each failed attempt is written to standard error, and the loop then tries
                    // again.
                    Manager.Catch_exception(error, "Open");
                }
            }
            return Serial_port.IsOpen;
        }

        public override bool Close([CallerMemberName] string caller_name = null)
        {
            if (Serial_port.IsOpen) Serial_port.Close();
            return !Serial_port.IsOpen;
        }

        public override void Update_port_name(string port_name)
        {
            Update_port_parameters(port_name, Serial_port.BaudRate);
        }

        public override List<String> Get_available_port_names()
        {
            return SerialPort.GetPortNames().ToList();
        }

        public override void Update_port_baudrate(int baudrate)
        {
            Update_port_parameters(Serial_port.PortName, baudrate);
        }

        public override bool Update_port_parameters(string port_name, GlobalVariables.DeviceType device_type, GlobalVariables.RobotType robot_type)
        {
            // The device and robot types are ignored; the rate is always 57600.
            return Update_port_parameters(port_name, DEFAULT_BAUD_RATE);
        }

        //======================================================
        //======================================================
        /// <returns>true: changed false: same port and baud rate</returns>
        /// <summary>
        /// Set the port name and baud rate; the port is left closed after a change.
        /// </summary>
        //======================================================
        //======================================================
        public override bool Update_port_parameters(string port_name, int baud_rate)
        {
            // With no change, the port is left as it is, whether open or closed.
            if (port_name == Serial_port.PortName && baud_rate == Serial_port.BaudRate) return false;
            // SerialPort will not take a new PortName while open, so the port is closed first; it
            // is not reopened here.
            Close();
            Serial_port.PortName = port_name;
            Serial_port.BaudRate = baud_rate;
            return true;
        }

        public override bool Write(byte[] packet_to_send, int offset, int count)
        {
            try
            {
                // A closed port returns false without being opened; Robot_packet_send calls
                // Try_open before this.
                if (!Is_open()) return false;
                Serial_port.Write(packet_to_send, offset, count);
                return true;
            }
            catch (Exception error)
            {
                Manager.Catch_exception(error, "Write");
                return false;
            }
        }

        public override bool Is_open()
        {
            return Serial_port.IsOpen;
        }

        public override bool Is_buffer_empty()
        {
            return !Serial_port.IsOpen || Serial_port.BytesToRead <= 0;
        }

        public override byte[] Read_all()
        {
            byte[] buffer = new byte[COM_INCOMING_BUFFER_BYTES_NUMBER_MAX];
            // The caller always gets a 1024-byte array; slots past the bytes read stay zero, and
            // the count read is not passed back.
            if (Serial_port.IsOpen)
                Serial_port.Read(buffer, 0, Math.Min(Serial_port.BytesToRead, buffer.Length));
            return buffer;
        }

        public override byte Read_byte()
        {
            // Blocks until a byte arrives or the port's ReadTimeout passes; this class never sets
            // ReadTimeout.
            return (byte)Serial_port.ReadByte();
        }

        public override void Discard_in_buffer()
        {
            if (Serial_port.IsOpen) Serial_port.DiscardInBuffer();
        }

        public override int Bytes_to_read()
        {
            return Serial_port.BytesToRead;
        }

        public override void Dtr_enable(bool status)
        {
            Serial_port.DtrEnable = status;
        }
    }
}
