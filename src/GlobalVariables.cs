/*
 * Holds the enums and plain data classes that the links, the device APIs and the console share.
 * ConnectionType chooses the link in the RobotAPI constructor. The api message classes form the
 * catalogue that Build_api_messages returns, a tree built through sub_commands. ResponseInfoType
 * keeps a fixed set of integer values from the last reply to one message id, and Program reads
 * them back by index.
 */
using System.Collections.Generic;

namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// The types and enums that the device APIs, the links and the firmware programmer
    /// share.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public static class GlobalVariables
    {
        /// <summary>
        /// Program picks Ble for the ble argument and Serial_port otherwise; RobotAPI then makes a
        /// BLE link for Ble and a Usb link for anything else.
        /// </summary>
        public enum ConnectionType
        {
            Serial_port,
            /// <summary>
            /// The BLE bridge on BLE.BLE_FIXED_COMPORT.
            /// </summary>
            Ble
        }

        /// <summary>
        /// ComPort's Update_port_parameters receives this value and the robot type but does not use
        /// either.
        /// </summary>
        public enum DeviceType
        {
            Ate
        }

        public enum RobotType
        {
            None
        }

        /// <summary>
        /// Carried by UpdateProgressBarEvent and printed by name in Program's Print_event.
        /// </summary>
        public enum ProcesState
        {
            burn
        }

        public static class PackerFile
        {
            /// <summary>
            /// The order is the order of FwType in dfu.proto, so one casts to the other.
            /// </summary>
            public enum PackerTargetType
            {
                /// <summary>
                /// Default numbering gives Controller 0, Monitor 1, UI_loader 2 and UI_app 3;
                /// Program's upgrade command parses these names, so renaming one changes the
                /// accepted input.
                /// </summary>
                Controller,
                Monitor,
                UI_loader,
                UI_app
            }
        }

        //===============================================================
        //===============================================================
        /// <summary>
        /// One api message of the catalogue that Build_api_messages returns.
        /// </summary>
        //===============================================================
        //===============================================================
        public class ApiMessageCommandType
        {
            public string name;
            public int id;
            public List<string> map_names;
            public List<ApiMessageParameterType> parameters;
            /// <summary>
            /// May be null; Program's messages command treats null as having no sub-commands.
            /// </summary>
            public List<ApiMessageCommandType> sub_commands;

            public ApiMessageCommandType(string name, int id, List<string> map_names, List<ApiMessageParameterType> parameters, List<ApiMessageCommandType> sub_commands)
            {
                this.name = name;
                this.id = id;
                // The lists are stored as the same references, so later changes to them show
                // through this object.
                this.map_names = map_names;
                this.parameters = parameters;
                this.sub_commands = sub_commands;
            }
        }

        //===============================================================
        //===============================================================
        /// <summary>
        /// One parameter of an api message.
        /// </summary>
        //===============================================================
        //===============================================================
        public class ApiMessageParameterType
        {
            public enum ParameterType { Byte, Short }
            public enum ParameterOptions { Value, List, Bitmap }

            public string name;
            public ParameterType type;
            public ParameterOptions options;
            public List<string> list_names;
            public List<int> list_values;
            public int default_value;
            public int max_value;
            public int bytes_number;

            public ApiMessageParameterType(string name, ParameterType type, ParameterOptions options, List<string> list_names, List<int> list_values, int default_value, int max_value, int bytes_number)
            {
                this.name = name;
                this.type = type;
                this.options = options;
                this.list_names = list_names;
                this.list_values = list_values;
                this.default_value = default_value;
                this.max_value = max_value;
                this.bytes_number = bytes_number;
            }
        }

        public class ApiParameterType
        {
            /// <summary>
            /// One reply value; ResponseInfoType keeps an array of these.
            /// </summary>
            public int parameter;
        }

        //===============================================================
        //===============================================================
        /// <summary>
        /// The values that the last reply to one api message carried.
        /// </summary>
        //===============================================================
        //===============================================================
        public class ResponseInfoType
        {
            /// <summary>
            /// Get_ate_parameters stores five values.
            /// </summary>
            public const int MAX_API_PARAMETERS = 5;

            public int api_message_id;
            /// <summary>
            /// Every slot is filled in the constructor, so readers such as Program's params command
            /// can read .parameter from any of the five slots without a null check.
            /// </summary>
            public ApiParameterType[] api_parameters = new ApiParameterType[MAX_API_PARAMETERS];

            public ResponseInfoType()
            {
                for (int i = 0; i < MAX_API_PARAMETERS; i++)
                {
                    api_parameters[i] = new ApiParameterType();
                }
            }
        }
    }
}
