/*
 * Drives an ATE device through the RobotAPI base class. The public methods pack small byte
 * payloads for garden, wire, LED and drive-motor commands and hand them to the inherited
 * Robot_send_miscellaneous or Robot_packet_send. Every command sent through
 * Robot_send_miscellaneous passes true and a timeout in milliseconds.
 * Analyze_incoming_miscellaneous_message sets the shared AutoResetEvent that Wait_for_acknowledge
 * blocks on when the matching sub-type comes back. Get_ate_parameters is acknowledged the same
 * way, but its reply values are first copied into Response_info entry 22, so a caller reads them
 * after a true return. A2d replies go into A2d_parameters, and Build_api_messages describes the
 * messages, parameters and sub-commands as a static list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server
{
	//*******************************************************************************
	// C L A S S   D E F I N I T I O N
	//*******
	/// <summary><c>Data</c>
	/// class definition of Robot's DATA API.
	/// </summary>
	//*******************************************************************************
	public class AteAPI : RobotAPI
	{
        //===============================================================
        //===============================================================
        /// <summary>
        /// the singelton instance
        /// </summary>
        //===============================================================
        //===============================================================
        private static volatile AteAPI instance;
        /// <summary>
        /// Lock object used only by Instance for the second, locked null check.
        /// </summary>
        private static readonly object lockObj = new object();

		/// <summary>
		/// Returns the shared AteAPI, creating it on the first call. connection_type and com_port
		/// only matter on the call that creates the object; later calls ignore them and get the
		/// existing instance back.
		/// </summary>
		public static AteAPI Instance(GlobalVariables.ConnectionType connection_type, string com_port = null)
		{
            // Fast path: once an instance exists, no lock is taken.
            if (instance == null)
            {
                lock (lockObj)
                {
                    // Checked again inside the lock so two threads that both saw null on the first
                    // check cannot both construct an object.
                    if (instance == null)
                    {
                        // The constructor also assigns instance itself, so this assignment stores
                        // the same object.
                        instance = new AteAPI(connection_type, com_port);
                    }
                }
            }
			// This is also the object stored by the latest direct call to the public constructor,
			// because the constructor overwrites the static field.
			return instance;
		}

        /// <summary>
        /// the api messages commands list
        /// </summary>
        public static List<GlobalVariables.ApiMessageCommandType> ApiMessages;

        //===============================================================
        //===============================================================
        /// <param name="connection_type"></param>
        ///<param name="com_port"></param>
        /// Class ctor
        //===============================================================
        //===============================================================
        public AteAPI(GlobalVariables.ConnectionType connection_type = GlobalVariables.ConnectionType.Serial_port, string com_port = null)
		: base(connection_type, GlobalVariables.DeviceType.Ate, GlobalVariables.RobotType.None, com_port)
		{
            // Any direct use of this public constructor also replaces the singleton, so Instance
            // returns the most recently constructed object.
            instance = this;
            // The event starts signalled, but Robot_send_miscellaneous takes any signal left before
            // it sends, so an old signal never counts as an acknowledge.
            Acknowledge_recived_auto_reset_event = new System.Threading.AutoResetEvent(true);
            // Fixed at 14 slots; Analyze_incoming_a2d_message writes into it by sensor position.
            A2d_parameters = new int[MAX_A2D_PARAMETERS];

			// The upper bound is the largest ApiMessageId value, 24 (drive_motor), so the loop
			// appends 25 entries, 0 through 24. Entry i carries api_message_id i, which is why
			// later code can index Response_info directly by (int)ApiMessageId.Miscellaneous, that
			// is 22.
			for (int i = 0;
					i <= Enum.GetValues(typeof(ApiMessageId)).Cast<int>().Max();
					i++)
			{
				// A fresh object per id, so no two entries share parameter storage.
				GlobalVariables.ResponseInfoType responseDataInfo = new GlobalVariables.ResponseInfoType();
				responseDataInfo.api_message_id = i;
				// Appended in id order; the list position matches the id as long as Response_info
				// holds nothing before this loop.
				Response_info.Add(responseDataInfo);
			}
		}

		//===============================================================
		//===============================================================
		/// <returns>the list api messages</returns>
		/// <summary>
		/// bulild the api messages commads lists
		/// </summary>
		//===============================================================
		//===============================================================
		public override List<GlobalVariables.ApiMessageCommandType> Build_api_messages()
		{
			// Each call builds a new list and replaces the static field, so earlier returned lists
			// are not modified by later calls.
			ApiMessages = new List<GlobalVariables.ApiMessageCommandType>();
			// For these int-backed enums GetHashCode equals the numeric value, so the A2d entry
			// gets id 1. The A2dIndex names serve as its name map, and it has no parameters or
			// sub-commands.
			ApiMessages.Add(
						new GlobalVariables.ApiMessageCommandType(
								ApiMessageId.A2d.ToString(),
								ApiMessageId.A2d.GetHashCode(),
								Enum.GetNames(typeof(A2dIndex)).ToList<string>(),
								null/*params*/,
								null/*sub commnads*/));    //TestMode

			// drive_motor (id 24) is described by four parameters in the order Drive_motors_enable
			// puts bytes on the wire: left direction, left PWM, right direction, right PWM.
			ApiMessages.Add(
					new GlobalVariables.ApiMessageCommandType(
							ApiMessageId.drive_motor.ToString(),
							ApiMessageId.drive_motor.GetHashCode(),
							null/*enum type for map base*/,
							new List<GlobalVariables.ApiMessageParameterType>/*list of types of parameters*/ {
											new GlobalVariables.ApiMessageParameterType(
														"Left_Drive_Direction",
														GlobalVariables.ApiMessageParameterType.ParameterType.Short,
														GlobalVariables.ApiMessageParameterType.ParameterOptions.Value,
														null /*list content*/,
														null /*list value*/,
														0 /*default value*/,
														2 /*max value */,
														2 /* nm of bytes */),
											new GlobalVariables.ApiMessageParameterType(
														"Left_PWM",
														GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
														GlobalVariables.ApiMessageParameterType.ParameterOptions.Value,
														null,
														null,
														0 /*default value*/,
														0 /* max value */,
														99/* nm of bytes */),
											new GlobalVariables.ApiMessageParameterType(
														"Right_drive_direction",
														GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
														GlobalVariables.ApiMessageParameterType.ParameterOptions.Value,
														null,
														null,
														0 /*default value*/,
														2 /* max value */,
														2/* nm of bytes */),
											new GlobalVariables.ApiMessageParameterType(
														"Right_PWM",
														GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
														GlobalVariables.ApiMessageParameterType.ParameterOptions.Value,
														null,
														null,
														0 /*default value*/,
														0 /* max value */,
														99/* nm of bytes */)},
							null /*sub commnads*/));   //DriveMotor

            // Miscellaneous (id 22) uses the MiscellaneousType names as its map and lists six
            // sub-commands, each with its own parameter descriptions. Close_all_garden,
            // Inverse_garden and the two port commands have no sub-command entry here, though
            // methods below still send them.
            ApiMessages.Add(
                new GlobalVariables.ApiMessageCommandType(
                        ApiMessageId.Miscellaneous.ToString(),
                        ApiMessageId.Miscellaneous.GetHashCode(),
                        Enum.GetNames(typeof(MiscellaneousType)).ToList(),
                        null /*params*/,
                        new List<GlobalVariables.ApiMessageCommandType>(){
                            new GlobalVariables.ApiMessageCommandType(
                                    MiscellaneousType.Ate_config_garden.ToString(),
                                    MiscellaneousType.Ate_config_garden.GetHashCode(),
                                    null /*enum type for map base*/,
                                    new List<GlobalVariables.ApiMessageParameterType>(){
                                        new GlobalVariables.ApiMessageParameterType(
                                                "Garden_type",
                                                GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
                                                GlobalVariables.ApiMessageParameterType.ParameterOptions.List,
                                                 Enum.GetNames(typeof(GardenType)).ToList<string>(),
                                                 Enum.GetValues(typeof(GardenType)).Cast<int>().ToList<int>(),
                                                 (int)GardenType.Wire_cut /*default value*/,
                                                 (int)GardenType.Wire_cut /*max value */,
                                                 2 /* nm of bytes */),
                                        new GlobalVariables.ApiMessageParameterType(
                                        "Garden_lenth",
                                                GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
                                                GlobalVariables.ApiMessageParameterType.ParameterOptions.List,
                                                 Enum.GetNames(typeof(GardenLength)).ToList(),
                                                 Enum.GetValues(typeof(GardenLength)).Cast<int>().ToList(),
                                                 (int)GardenLength.Zero_garden /*default value*/,
                                                 (int)GardenLength.Zero_garden /*max value */,
                                                 12 /* nm of bytes */),
                                        new GlobalVariables.ApiMessageParameterType(
                                        "Wire_thickness",
                                                GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
                                                GlobalVariables.ApiMessageParameterType.ParameterOptions.List,
                                                 Enum.GetNames(typeof(WireThickness)).ToList(),
                                                 Enum.GetValues(typeof(WireThickness)).Cast<int>().ToList(),
                                                 (int)WireThickness.Two_ohm /*default value*/,
                                                 (int)WireThickness.One_ohm /*max value */,
                                                 3 /* nm of bytes */)
                                   } /*params*/,
                                   null /*sub commnads*/ ),
                               new GlobalVariables.ApiMessageCommandType(
                                       MiscellaneousType.Get_ate_parameters.ToString(),
                                       MiscellaneousType.Get_ate_parameters.GetHashCode(),
                                      Enum.GetNames(typeof(AteParametersIndex)).ToList() /*enum type for map base*/,
                                      null /*params*/,
                                       null /*sub commnads*/  ),
                               new GlobalVariables.ApiMessageCommandType(
                                       MiscellaneousType.Open_leds.ToString(),
                                       MiscellaneousType.Open_leds.GetHashCode(),
                                       Enum.GetNames(typeof(AteParametersIndex)).ToList(),
                                       new List<GlobalVariables.ApiMessageParameterType>(){
                                               new GlobalVariables.ApiMessageParameterType(
                                                       "Leds",
                                                       GlobalVariables.ApiMessageParameterType.ParameterType.Short,
                                                       GlobalVariables.ApiMessageParameterType.ParameterOptions.Bitmap,
                                                        Enum.GetNames(typeof(AteLeds)).ToList(),
                                                        Enum.GetValues(typeof(AteLeds)).Cast<int>().ToList(),
                                                        0 /*default value*/,
                                                        (int)AteLeds.Led_2 /*max value */,
                                                        4 /* nm of bytes */),
                                               new GlobalVariables.ApiMessageParameterType(
                                                       "open_close",
                                                       GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
                                                       GlobalVariables.ApiMessageParameterType.ParameterOptions.List,
                                                        Enum.GetNames(typeof(GardenState)).ToList(),
                                                        Enum.GetValues(typeof(GardenState)).Cast<int>().ToList(),
                                                        (int)GardenState.close /*default value*/,
                                                        (int)GardenState.close /*max value */,
                                                        1 /* nm of bytes */)
                                       },
                                       null /*sub commands*/  ),
                               new GlobalVariables.ApiMessageCommandType(
                                       MiscellaneousType.Switch_garden_type.ToString(),
                                       MiscellaneousType.Switch_garden_type.GetHashCode(),
                                       null, /*enum type for map base*/
                                       new List<GlobalVariables.ApiMessageParameterType>{
                                                new GlobalVariables.ApiMessageParameterType(
                                                        "Garden_type",
                                                        GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
                                                        GlobalVariables.ApiMessageParameterType.ParameterOptions.List,
                                                         Enum.GetNames(typeof(GardenType)).ToList(),
                                                          Enum.GetValues(typeof(GardenType)).Cast<int>().ToList(),
                                                         (int)GardenType.Wire_cut /*default value*/,
                                                         (int)GardenType.Wire_cut /*max value */,
                                                         2 /* nm of bytes */) } /*params*/,
                                       null /*sub commnads*/ ),
                               new GlobalVariables.ApiMessageCommandType(
                                        MiscellaneousType.Switch_garden_length.ToString(),
                                        MiscellaneousType.Switch_garden_length.GetHashCode(),
                                        null,  /*enum type for map bas*/
                                        new List<GlobalVariables.ApiMessageParameterType>(){
                                                new GlobalVariables.ApiMessageParameterType(
                                                "Garden_lenth",
                                                        GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
                                                        GlobalVariables.ApiMessageParameterType.ParameterOptions.List,
                                                         Enum.GetNames(typeof(GardenLength)).ToList(),
                                                         Enum.GetValues(typeof(GardenLength)).Cast<int>().ToList(),
                                                         (int)GardenLength.Zero_garden /*default value*/,
                                                         (int)GardenLength.Zero_garden /*max value */,
                                                         12 /* nm of bytes */)} /*params*/,
                                        null /*sub commnads*/
                                        ),
                               new GlobalVariables.ApiMessageCommandType(
                                       MiscellaneousType.Switch_wire_thickness.ToString(),
                                       MiscellaneousType.Switch_wire_thickness.GetHashCode(),
                                       null /*enum type for map bas*/,
                                       new List<GlobalVariables.ApiMessageParameterType>(){
                                               new GlobalVariables.ApiMessageParameterType(
                                               "Wire_thickness",
                                                       GlobalVariables.ApiMessageParameterType.ParameterType.Byte,
                                                       GlobalVariables.ApiMessageParameterType.ParameterOptions.List,
                                                        Enum.GetNames(typeof(WireThickness)).ToList(),
                                                        Enum.GetValues(typeof(WireThickness)).Cast<int>().ToList(),
                                                        (int)WireThickness.Two_ohm /*default value*/,
                                                        (int)WireThickness.One_ohm /*max value */,
                                                        3 /* nm of bytes */)} /*params*/,
                                       null /*sub commnads*/  )}/*sub*/));//Miscellaneous

            // Returns the same list object just stored in the static ApiMessages field.
            return ApiMessages;
		}

        //===============================================================
        //===============================================================
        /// <param name="garden_type">wire cut,A,B</param>
        /// <param name="garden_length"> hundreds of meters (i.e. 2 is 200 meters)</param>
        /// <param name="wire_thicknes">1,2,3 ohm</param>
        /// <param name="open">true: open garden false: close garden</param>
        /// <returns></returns>
        /// <summary>
        ///  This method configure specific garden type wire length and open
        ///  to specific garden.
        /// </summary>
        //===============================================================
        //===============================================================
        public bool Ate_config_garden(GardenType garden_type, GardenLength garden_length,WireThickness wire_thicknes = WireThickness.One_ohm, bool open = true)
        {     
          // Payload is four bytes in this order: garden type, garden length, wire thickness, open
          // flag. For example, GardenType.A, Two_hundred_meter, Two_ohm and open=true give 1, 2,
          // 2, 1.
          List<byte> config = new List<byte>();
          config.Add((byte)garden_type);
          config.Add((byte)garden_length);
          config.Add((byte)wire_thicknes);
          // Convert.ToByte(bool) gives 1 for true and 0 for false.
          config.Add(Convert.ToByte(open));
          // Sent as sub-type Ate_config_garden (0x4A), allowing up to 2000 ms for the acknowledge
          // that Analyze_incoming_miscellaneous_message signals for that sub-type.
          if (Robot_send_miscellaneous(
                                      (int)MiscellaneousType.Ate_config_garden,
                                      config,
                                      true,//wait for acknowledge
                                      2000/*wait time for acknowledge*/))
          {
            // The result is exactly what Robot_send_miscellaneous returned; the branches add
            // nothing else.
            return true;
          }
          else
          {
            return false;
          }
        }

        //===============================================================
        //===============================================================
        /// <param name="wire_thicknes">1,2,3 ohm</param>
        /// <returns></returns>
        /// <summary>
        ///  This method configure wire ohm for actine garden .
        /// </summary>
        //===============================================================
        //===============================================================
        public bool Ate_config_wire(WireThickness wire_thicknes)
        {
            // Single-byte payload: the WireThickness value, 1 to 3.
            List<byte> config = new List<byte>();
            config.Add((byte)wire_thicknes);
            // Goes out as Switch_wire_thickness (0x51), not as Ate_config_garden, and waits up to
            // 2000 ms.
            if (Robot_send_miscellaneous(
                                        (int)MiscellaneousType.Switch_wire_thickness,
                                        config,
                                        true,//wait for acknowledge
                                        2000/*wait time for acknowledge*/))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //===============================================================
        //===============================================================
        /// <param name="garden_length"><param>
        /// <returns></returns>
        /// <summary>
        ///  This method configure wire length for active garden.
        ///  (hundreds of meter) i.e 2 is equal to 200 meters)
        /// </summary>
        //===============================================================
        //===============================================================

        public bool Ate_config_garden(GardenLength garden_length)
        {
            // This overload takes only a length and sends one byte, the GardenLength value 0 to
            // 11. For example, Three_hundred_meter is sent as 3.
            List<byte> config = new List<byte>();
            config.Add((byte)garden_length);
            // Sent as Switch_garden_length (0x50) despite the method name being shared with the
            // four-field overload above.
            if (Robot_send_miscellaneous(
                                        (int)MiscellaneousType.Switch_garden_length,
                                        config,
                                        true,//wait for acknowledge
                                        2000/*wait time for acknowledge*/))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the same sub-type and one-byte payload as Switch_garden_type below. The only
        /// difference is the 2000 ms acknowledge wait instead of 500 ms.
        /// </summary>
        public bool Ate_config_garden_type(GardenType garden_type)
        {
            // One byte: the GardenType value, 0 for Wire_cut, 1 for A, 2 for B.
            List<byte> config = new List<byte>();
            config.Add((byte)garden_type);
            if (Robot_send_miscellaneous(
                                        (int)MiscellaneousType.Switch_garden_type,
                                        config,
                                        true,//wait for acknowledge
                                        2000/*wait time for acknowledge*/))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //===============================================================
        //===============================================================
        /// <returns></returns>
        /// <summary>
        ///  This method get ate parameters.
        /// </summary>
        //===============================================================
        //===============================================================
        public bool Get_ate_parameters()
        {
            
            // Sent with a null payload. A true result means the reply was handled:
            // Analyze_incoming_miscellaneous_message copies the five values into
            // Response_info[22].api_parameters before setting the event.
            if (Robot_send_miscellaneous((int)MiscellaneousType.Get_ate_parameters, null, true, 2000))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //===============================================================
        //===============================================================
        /// <returns></returns>
        /// <summary>
        ///  This method close all active gardens.
        /// </summary>
        //===============================================================
        //===============================================================
        public bool Close_all_gardens()
        {
            // Empty payload; only the sub-type Close_all_garden (0x4B) identifies the request.
            List<byte> config = new List<byte>();
            // Close_all_garden is acknowledge-only, handled in Analyze_incoming_miscellaneous_message.
            if (Robot_send_miscellaneous((int)MiscellaneousType.Close_all_garden, config, true, 500))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //===============================================================
        //===============================================================
        /// <param name="garden_type">wire cut,A,B</param>
        /// <returns></returns>
        /// <summary>
        ///  This method switch garden type.
        /// </summary>
        //===============================================================
        //===============================================================
        public bool Switch_garden_type(GardenType garden_type)
        {
            // Convert.ToByte on the enum yields its numeric value, the same byte the cast in
            // Ate_config_garden_type produces.
            List<byte> config = new List<byte> { Convert.ToByte(garden_type) };

            // Waits only 500 ms for the Switch_garden_type acknowledge.
            if (Robot_send_miscellaneous(
                        (int)MiscellaneousType.Switch_garden_type,
                        config,
                        true,//wait for acknowledge
                        500/*wait time for acknowledge*/))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //===============================================================
        //===============================================================
        /// <param name="bitmap"> 0x001:led_1 0x002:led_2 0x004:led_3 0x008:led_4</param>
        /// <param name="open">true: open false: close</param>
        /// <returns></returns>
        /// <summary>
        ///  This method control leds.
        /// </summary>
        //===============================================================
        //===============================================================
        public bool Open_leds(int bitmap, bool open)
        {
            // BitConverter.GetBytes returns the four bytes of the int in machine byte order. On a
            // little-endian machine, index 0 is the lowest byte and index 1 the next one.
            byte[] bitmap_array = BitConverter.GetBytes(bitmap);
            // Only the low 16 bits are sent, higher byte first, then the open flag. On a
            // little-endian machine, Led_2|Led_4 (1|4 = 5) with open=true becomes 0x00, 0x05,
            // 0x01.
            var config = new List<byte> { bitmap_array[1], bitmap_array[0], Convert.ToByte(open) };
            // The longest wait in this class, 5000 ms, is allowed for the LED acknowledge.
            if (Robot_send_miscellaneous(
                                        (int)MiscellaneousType.Open_leds,
                                        config,
                                        true,//wait for acknowledge. Robot send acknowledge.
                                        5000/*wait time for acknowledge*/))
            {
              return true;
            }
            else
            {
                return false;
            }
        }
        //===============================================================
        //===============================================================
        
        /// <param name="left_direction">forward 1 backward 2</param>
        /// <param name="right_direction">forward 1 backward 2</param>
        /// <param name="left_pwm"></param>
        /// <param name="right_pwm"></param>
        /// <returns></returns>
        /// <summary>
        /// This method control drive motors direction and PWM
        /// </summary>
        //===============================================================
        //===============================================================
        public override void Drive_motors_enable(byte left_direction, byte right_direction, byte left_pwm, byte right_pwm)
        {
            // Byte order is left direction, left PWM, right direction, right PWM; the parameter
            // order of the method differs, so callers must not assume the wire follows it.
            // Directions use MotorDirection values 1 and 2.
            var config = new List<byte> { left_direction, left_pwm, right_direction, right_pwm};
            // Unlike the miscellaneous commands, this goes straight to Robot_packet_send with
            // message id 24 and does not wait for any acknowledge. The indication, sub-message id
            // and size arguments are passed as given.
            Robot_packet_send(
                Robot_prepare_packet_to_send(
                    (int)ApiMessageId.drive_motor,
                    0/*indication*/,
                    0/*indication*/,
                    config,
                    0/*sub-message id*/,
                    0/*sub-message id*/,
                    30/*sub message size for drive motors id 24*/));
        }

        //===============================================================
        //===============================================================
        /// <param name="ports">list of ports</param>
        /// <param name="open">true: open false:close</param>
        /// <returns></returns>
        /// <summary>
        /// This method control specific Output port open and close
        /// </summary> 
        //===============================================================
        //===============================================================
        private bool Open_close_ports(List<byte> ports, bool open)
        {
            // Layout: one count byte, then a four-byte record per port. For ports 5 and 7 with
            // open=true the payload is 2, 1,5,0,1, 1,7,0,1.
            var config = new List<byte>();
            // The count is held in a single byte, so the list length is truncated to its low eight
            // bits.
            config.Add((byte)ports.Count);
            for (byte i = 0; i < ports.Count; i++)
            {
                // Each record starts with a constant 1.
                config.Add(1);
                config.Add(ports.ElementAt(i));//port output
                // The third byte of each record is kept at 0.
                config.Add(0);//reserve                
                // The last byte of each record is 1 for open, 0 for close.
                config.Add(Convert.ToByte(open));
            }
            // Sub-type Set_port_enable_disable (0x49); its acknowledge is one of those
            // Analyze_incoming_miscellaneous_message signals.
            if (Robot_send_miscellaneous(
                                    (int)MiscellaneousType.Set_port_enable_disable,
                                    config,
                                    true,//wait for acknowledge
                                    500/*wait time for acknowledge*/))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //===============================================================
        //===============================================================
        /// <param name="ports">ports list</param>
        /// <param name="input">true:input false:output</param>
        /// <returns></returns>
        /// <summary>
        /// 
        /// This method control inputs and output port status
        /// </summary>
        //===============================================================
        //===============================================================
        private bool Configuration_input_output_ports(List<byte> ports, bool input)
        {
            // Same record layout as Open_close_ports, but the last byte of each record is 1 for
            // input and 0 for output.
            var config = new List<byte>();
            config.Add((byte)ports.Count);            
            for (byte i = 0; i < ports.Count; i++)
            {
                config.Add(1);
                config.Add(ports.ElementAt(i));//port output
                config.Add(0);//reserve
                config.Add(Convert.ToByte(input));
            }
            // Sub-type Set_configuration_port_input_output (0x48), 500 ms wait.
            if (Robot_send_miscellaneous(
                                    (int)MiscellaneousType.Set_configuration_port_input_output,
                                    config,
                                    true,//wait for acknowledge
                                    500/*wait time for acknowledge*/))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //===============================================================
        //===============================================================
        /// <param name="open">true garden status open</param>
        /// <returns></returns>
        /// <summary>
        ///  This method switches the opposite garden.
        /// </summary>
        //===============================================================
        //===============================================================
        public bool Inverse_garden(bool open)
        {
            // One byte: 1 when open is true, otherwise 0.
            List<byte> config = new List<byte> { Convert.ToByte(open) };

            // Sub-type Inverse_garden (0x4F), waiting up to 500 ms.
            if (Robot_send_miscellaneous(
                                        (int)MiscellaneousType.Inverse_garden,
                                        config,
                                        true,//wait for acknowledge
                                        500/*wait time for acknowledge*/))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
 
        //===============================================================
        //===============================================================
        /// <param name="incoming_packet">the raw data</param>
        /// <param name="message_size></param>
        /// <param name="packet_type"></param>
        /// <param name="message_id"></param>
        /// <summary>
        /// This method analyze the incoming miscellaneous messages and publish to relevant
        /// windows.
        /// </summary>
        //===============================================================
        //===============================================================
        public override void Analyze_incoming_miscellaneous_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {

          // The sub-type is read as a 16-bit value starting at byte 6 of the packet and matched
          // against MiscellaneousType. Any value not listed below is ignored, so its waiter just
          // times out.
          switch ((MiscellaneousType)GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 6))
          {
              // These nine sub-types carry no data the client keeps; their reply only releases the
              // pending wait.
              case MiscellaneousType.Set_configuration_port_input_output:
              case MiscellaneousType.Set_port_enable_disable:
              case MiscellaneousType.Ate_config_garden:
              case MiscellaneousType.Close_all_garden:
              case MiscellaneousType.Open_leds:
              case MiscellaneousType.Switch_garden_type:
              case MiscellaneousType.Inverse_garden:
              case MiscellaneousType.Switch_garden_length:
              case MiscellaneousType.Switch_wire_thickness:
                // AutoResetEvent releases one waiter and then resets, so each reply satisfies at
                // most one acknowledge wait.
                Acknowledge_recived_auto_reset_event.Set();
                break;

            // Reply layout: bytes 8, 9 and 10 are single-byte values, and bytes 11–12 and 13–14
            // are 16-bit values. Slots 0 to 4 follow the AteParametersIndex order: Garden_a_state,
            // Garden_b_state, last_garden, Mainboard_version, Garden_current.
            case MiscellaneousType.Get_ate_parameters:
                // Entry 22 of Response_info is the Miscellaneous one, set up by the constructor
                // loop.
                Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[0].parameter = incoming_packet[8];
                Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[1].parameter = incoming_packet[9];
                Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[2].parameter = incoming_packet[10];
                // Mainboard_version is taken from the two bytes at offsets 11 and 12.
                Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[3].parameter = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 11);
                // Garden_current is taken from the two bytes at offsets 13 and 14.
                Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[4].parameter = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 13);
                // Set only after all five slots are written, so a caller released by this signal
                // sees the new values.
                Acknowledge_recived_auto_reset_event.Set();
                break;
          }
        }
        //===============================================================
        //===============================================================
        /// <param name="incoming_packet">the raw data</param>
        /// <param name="message_size></param>
        /// <param name="packet_type"></param>
        /// <param name="message_id"></param>
        /// <summary>
        /// This method analyze the incoming Analog to Digital messages and publish to relevant
        /// windows.
        /// </summary>
        //===============================================================
        //===============================================================
        public override void Analyze_incoming_a2d_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // Byte 6 holds the number of readings that follow.
            int sensors_number = incoming_packet[6];
            // A count above 14, the size of A2d_parameters, makes the index step throw
            // IndexOutOfRangeException.
            for (int s = 0; s < sensors_number; s++)
            {
                // Reading s starts at offset 7 + 2s. For a count of 3, the values come from
                // offsets 7, 9 and 11, each two bytes wide. Slots past the count keep their
                // earlier values.
                A2d_parameters[s] = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 7 + s * 2);
            }
        }

        //===============================================================
        //===============================================================
        /// <param name="max_waiting_time">MAX waiting time</param>
        /// <returns>true: success false:timeout</returns>
        /// <summary>
        /// This method wait for specific time until it gets acknowledge that command
        /// was sent from Robot
        /// </summary>
        //===============================================================
        //===============================================================
        public override bool Wait_for_acknowledge(int max_waiting_time = 500)
        {
            // An acknowledge that came after the request but before this call still counts.
            if (!Acknowledge_recived_auto_reset_event.WaitOne(max_waiting_time))
            {
                // WaitOne returns false when the timeout passes with no signal; nothing is
                // consumed in that case.
                return false;
            }
            // A successful WaitOne also resets the auto-reset event, so the same signal cannot
            // satisfy a second wait.
            return true;
        }

        /// <summary>
        /// Static, so all AteAPI objects share one event, and each constructor call replaces it
        /// with a new signalled one.
        /// </summary>
        private static System.Threading.AutoResetEvent Acknowledge_recived_auto_reset_event;
        /// <summary>
        /// Written by Analyze_incoming_a2d_message and read directly by callers; it is not cleared
        /// between replies.
        /// </summary>
        public int[] A2d_parameters;

		/// <summary>
		/// This is the interface for all api enums
		/// </summary>
		public enum ApiMessageId
		{
			/// <summary>
			/// Numeric values are the message ids on the wire and also the Response_info indexes;
			/// the largest, 24, sets the size of that list in the constructor.
			/// </summary>
			A2d = 1,
		drive_motor = 24,
			Miscellaneous = 22
		}
        /// <summary>
        /// Each value is the byte sent for the length; the names read the step as hundreds of
        /// meters, so 0 to 11 spans Zero_garden to One_thousand_one_hundred_meter.
        /// </summary>
        public enum GardenLength
        {
            /// <summary>
            /// Later members count up from here by one, so One_thousand_one_hundred_meter is 11.
            /// </summary>
            Zero_garden = 0,
            One_hundred_meter = 1,
            Two_hundred_meter,
            Three_hundred_meter,
            Four_hundred_meter,
            Five_hundred_meter,
            Six_hundred_meter,
            Seven_hundred_meter,
            Eight_hundred_meter,
            Nine_hundred_meter,
            One_thousand_meter,
            One_thousand_one_hundred_meter,
        };
        /// <summary>
        /// Values 1 to 3 are sent unchanged as the thickness byte.
        /// </summary>
        public enum WireThickness
        {
            One_ohm = 1,
            Two_ohm,
            Three_ohm
        };
        /// <summary>
        /// 0 and 1, matching the open flag byte that Convert.ToByte(bool) produces.
        /// </summary>
        public enum GardenState
        {
            close = 0, open = 1
        };
        /// <summary>
        /// Values 0 to 2 are sent unchanged as the garden type byte.
        /// </summary>
        public enum GardenType
        {
            Wire_cut = 0,
            A,
            B
        };
        /// <summary>
        /// Single-bit values, so several LEDs can be combined with | into the bitmap taken by
        /// Open_leds; all four together give 15.
        /// </summary>
        public enum AteLeds
        {
            Led_2 = 1,
            Led_3 = 2,
            Led_4 = 4,
            Led_5 = 8
        };
        /// <summary>
        /// message id 24
        /// </summary>
        public enum MotorDirection
        {
            /// <summary>
            /// Direction bytes for Drive_motors_enable.
            /// </summary>
            Forward = 1,
            Backwards = 2
        }

        /// <summary>
        /// Only the names are used, as the map list of the A2d entry in Build_api_messages; the
        /// values 0 and 3 are not consecutive.
        /// </summary>
        public enum A2dIndex
        {
            Mainboard_version = 0,
            Garden_current = 3
        }


        /// <summary>
        /// message id 22
        /// </summary>
        public enum MiscellaneousType
        {
            /// <summary>
            /// The ten sub-types run from 0x48 to 0x51 without gaps. The same number is sent in
            /// requests and matched at byte 6 of replies.
            /// </summary>
            Set_configuration_port_input_output = 0x48,
            Set_port_enable_disable = 0x49,
            Ate_config_garden = 0x4A,
            Close_all_garden = 0x4B,
            Open_leds = 0x4C,
            Get_ate_parameters = 0x4D,
            Switch_garden_type = 0x4E,
            Inverse_garden = 0x4F,
            Switch_garden_length = 0x50,
            Switch_wire_thickness = 0x51

        }
        /// <summary>
        /// Positions in Response_info[22].api_parameters filled from a Get_ate_parameters reply.
        /// </summary>
        public enum AteParametersIndex
        {
            Garden_a_state = 0,
            Garden_b_state = 1,
            last_garden = 2,
            Mainboard_version = 3,
            Garden_current = 4
        }

        /// <summary>
        /// Size of A2d_parameters and so the largest reading count Analyze_incoming_a2d_message can
        /// store.
        /// </summary>
        private const int MAX_A2D_PARAMETERS = 14;


    } //AteApi
}
