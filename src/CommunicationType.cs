using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// The contract of a communication link (Usb, ComPort, BLE). The link's incoming
    /// handler writes each received byte into Incomming_buffer at
    /// Receive_buffer_cyclic_index, wraps the index by
    /// COM_INCOMING_BUFFER_BYTES_NUMBER_MAX, and sets the two events so the readers
    /// of the robot frames and of the firmware updater frames wake.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public abstract class CommunicationType
    {
        //******************************************************
        // Constants
        //******************************************************
        public const int COM_INCOMING_BUFFER_BYTES_NUMBER_MAX = 1024;

        //******************************************************
        // Global variabes
        //******************************************************
        public object Communication_port;
        public AutoResetEvent Incoming_byte_auto_reset_event;
        public AutoResetEvent Incoming_byte_software_programmer_auto_reset_event;
        public int Robot_get_configuration_wait_time;
        public byte[] Incomming_buffer;
        public volatile int Receive_buffer_cyclic_index;

        public abstract bool Try_open();
        public abstract bool Open(int max_connection_retry, bool send_user_message = false);
        public abstract bool Close([CallerMemberName] string caller_name = null);
        public abstract void Update_port_name(string port_name);
        public abstract List<String> Get_available_port_names();
        public abstract void Update_port_baudrate(int baudrate);
        public abstract bool Update_port_parameters(string port_name, GlobalVariables.DeviceType device_type, GlobalVariables.RobotType robot_type);
        public abstract bool Update_port_parameters(string port_name, int baud_rate);
        public abstract bool Write(byte[] packet_to_send, int offset, int count);
        public abstract bool Is_open();
        public abstract bool Is_buffer_empty();
        public abstract byte[] Read_all();
        public abstract byte Read_byte();
        public abstract void Discard_in_buffer();
        public abstract int Bytes_to_read();
        public abstract void Dtr_enable(bool status);

        //======================================================
        //======================================================
        /// <param name="robot_name"></param>
        /// <summary>
        /// This method connect to the robot: a direct link only opens.
        /// </summary>
        //======================================================
        //======================================================
        public virtual void Connect(string robot_name)
        {
            Try_open();
        }
    }
}
