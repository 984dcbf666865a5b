using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// The base of the robot's APIs: it makes the communication link, frames the
    /// requests, and runs the receive thread that hands each reply to the derived
    /// API's Analyze_incoming_* methods.
    /// Frame: [0] 0xAA [1] payload length [2] message type [3] message id
    /// [4] indication 1 [5] indication 2 [6..] payload [last] checksum.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public abstract class RobotAPI
    {
        //******************************************************
        // Constants
        //******************************************************
        private const byte ROBOT_PACKET_START_BYTE = 0xAA;
        /// <summary>
        /// The message type that the server's requests carry.
        /// </summary>
        private const byte ROBOT_PACKET_MESSAGE_TYPE_REQUEST = 0;
        /// <summary>
        /// The bytes before the payload: start, length, type, id and two indications.
        /// </summary>
        private const int ROBOT_PACKET_HEADER_SIZE = 6;

        //******************************************************
        // Global variabes
        //******************************************************
        public CommunicationType Communication_device;
        /// <summary>
        /// The derived API adds one entry for each message id, so it is indexed by id.
        /// </summary>
        public List<GlobalVariables.ResponseInfoType> Response_info = new List<GlobalVariables.ResponseInfoType>();

        //===============================================================
        //===============================================================
        /// <param name="connection_type">Usb or the BLE bridge</param>
        /// <param name="device_type"></param>
        /// <param name="robot_type"></param>
        /// <param name="com_port">null: the BLE fixed port, else the first robot port</param>
        /// Class ctor
        //===============================================================
        //===============================================================
        public RobotAPI(GlobalVariables.ConnectionType connection_type, GlobalVariables.DeviceType device_type, GlobalVariables.RobotType robot_type, string com_port)
        {
            AutoResetEvent incoming_byte_auto_reset_event = new AutoResetEvent(false);
            if (connection_type == GlobalVariables.ConnectionType.Ble)
            {
                Communication_device = new BLE(incoming_byte_auto_reset_event);
                com_port = com_port ?? BLE.BLE_FIXED_COMPORT;
            }
            else
            {
                Communication_device = new Usb(incoming_byte_auto_reset_event);
            }
            com_port = com_port ?? Communication_device.Get_available_port_names().FirstOrDefault() ?? "None";
            Communication_device.Update_port_parameters(com_port, device_type, robot_type);
            Communication_device.Try_open();

            Thread incoming_packet_handler_thread = new Thread(Incoming_packet_handler);
            incoming_packet_handler_thread.IsBackground = true;
            incoming_packet_handler_thread.Start();
        }

        //===============================================================
        //===============================================================
        /// <summary>
        /// Receive loop: reads the link's cyclic buffer up to its write index each time
        /// a byte arrives, and gathers the frames. A frame with no payload is a firmware
        /// updater reply (its length's high byte), which shares the port: it is dropped.
        /// </summary>
        //===============================================================
        //===============================================================
        private void Incoming_packet_handler()
        {
            byte[] packet = new byte[ROBOT_PACKET_HEADER_SIZE + byte.MaxValue + 1];
            int packet_index = 0;
            int read_index = 0;
            while (true)
            {
                Communication_device.Incoming_byte_auto_reset_event.WaitOne();
                while (read_index != Communication_device.Receive_buffer_cyclic_index)
                {
                    byte incoming_byte = Communication_device.Incomming_buffer[read_index];
                    read_index = (read_index + 1) % CommunicationType.COM_INCOMING_BUFFER_BYTES_NUMBER_MAX;
                    if (packet_index == 0 && incoming_byte != ROBOT_PACKET_START_BYTE) continue;
                    if (packet_index == 1 && incoming_byte == 0)
                    {
                        packet_index = 0;
                        continue;
                    }
                    packet[packet_index++] = incoming_byte;
                    if (packet_index == ROBOT_PACKET_HEADER_SIZE + packet[1] + 1)
                    {
                        Analyze_incoming_packet(packet, packet[1]);
                        // A new array for each frame, so no bytes of this one stay in the next.
                        packet = new byte[packet.Length];
                        packet_index = 0;
                    }
                }
            }
        }

        //===============================================================
        //===============================================================
        /// <summary>
        /// A frame whose checksum fails is dropped; the others go to the analyzer of
        /// their message id.
        /// </summary>
        //===============================================================
        //===============================================================
        private void Analyze_incoming_packet(byte[] packet, int payload_size)
        {
            List<byte> payload = packet.Skip(ROBOT_PACKET_HEADER_SIZE).Take(payload_size).ToList();
            int message_id = packet[RkSoftwareProgrammer.COM_PACKET_INDEX_MESSAGE_ID];
            if (packet[ROBOT_PACKET_HEADER_SIZE + payload_size] != RkSoftwareProgrammerCrc.Encode(message_id, payload)) return;
            int message_type = packet[RkSoftwareProgrammer.COM_PACKET_INDEX_MESSAGE_TYPE];
            int indication_1 = packet[RkSoftwareProgrammer.COM_PACKET_INDEX_INDICATION_1];
            int indication_2 = packet[RkSoftwareProgrammer.COM_PACKET_INDEX_INDICATION_2];
            if (message_id == (int)AteAPI.ApiMessageId.Miscellaneous)
                Analyze_incoming_miscellaneous_message(packet, payload_size, message_type, message_id, indication_1, indication_2);
            else if (message_id == (int)AteAPI.ApiMessageId.A2d)
                Analyze_incoming_a2d_message(packet, payload_size, message_type, message_id, indication_1, indication_2);
        }

        //===============================================================
        //===============================================================
        /// <returns>the frame</returns>
        /// <summary>
        /// The payload is the two sub-message id bytes, then config, filled with zeros up
        /// to sub_message_size where that is larger.
        /// </summary>
        //===============================================================
        //===============================================================
        public byte[] Robot_prepare_packet_to_send(int message_id, int indication_1, int indication_2, List<byte> config, int sub_message_id_1, int sub_message_id_2, int sub_message_size)
        {
            List<byte> payload = new List<byte> { (byte)sub_message_id_1, (byte)sub_message_id_2 };
            if (config != null) payload.AddRange(config);
            while (payload.Count < sub_message_size) payload.Add(0);

            List<byte> packet = new List<byte> {
                ROBOT_PACKET_START_BYTE,
                (byte)payload.Count,
                ROBOT_PACKET_MESSAGE_TYPE_REQUEST,
                (byte)message_id,
                (byte)indication_1,
                (byte)indication_2 };
            packet.AddRange(payload);
            packet.Add((byte)RkSoftwareProgrammerCrc.Encode(message_id, payload));
            return packet.ToArray();
        }

        //===============================================================
        //===============================================================
        /// <returns>SUCC/!SUCC Write succeed</returns>
        //===============================================================
        //===============================================================
        public bool Robot_packet_send(byte[] packet)
        {
            return Communication_device.Try_open() && Communication_device.Write(packet, 0, packet.Length);
        }

        //===============================================================
        //===============================================================
        /// <param name="sub_message_id">the miscellaneous sub-command, sent high byte first</param>
        /// <returns>the acknowledge, or true when it need not wait</returns>
        //===============================================================
        //===============================================================
        public bool Robot_send_miscellaneous(int sub_message_id, List<byte> config, bool wait_for_acknowledge, int wait_time)
        {
            // An acknowledge left from before is taken now, so only this request's reply counts.
            if (wait_for_acknowledge) Wait_for_acknowledge(0);
            Robot_packet_send(
                Robot_prepare_packet_to_send(
                    (int)AteAPI.ApiMessageId.Miscellaneous,
                    0/*indication*/,
                    0/*indication*/,
                    config,
                    sub_message_id >> 8,
                    sub_message_id & 0xFF,
                    0/*sub message size*/));
            return !wait_for_acknowledge || Wait_for_acknowledge(wait_time);
        }

        public abstract List<GlobalVariables.ApiMessageCommandType> Build_api_messages();
        public abstract void Drive_motors_enable(byte left_direction, byte right_direction, byte left_pwm, byte right_pwm);
        public abstract void Analyze_incoming_miscellaneous_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2);
        public abstract void Analyze_incoming_a2d_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2);
        public abstract bool Wait_for_acknowledge(int max_waiting_time = 500);
    }
}
