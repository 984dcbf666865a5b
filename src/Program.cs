/*
 * Runs a line-based console over the ATE API. Main checks the link argument and subscribes
 * Print_event to Manager before AteAPI.Instance builds the link, so events published while it
 * connects are printed. It then splits each input line into words and passes them to Run_command,
 * which maps the first word to one API call and prints the acknowledge or the values read back.
 * Argument and Parse throw ArgumentException on bad input, and Main prints any exception and keeps
 * reading. Upgrade builds one firmware image from a file and hands it to RkSoftwareProgrammer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Server.Events;

namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// The start: makes the ATE API over Usb or the BLE bridge, then reads one command
    /// a line from standard input and prints each answer. `quit` or the end of input
    /// ends it.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public static class Program
    {
        //******************************************************
        // Constants
        //******************************************************
        private const string USAGE = "usage: Server usb [PORT] | Server ble";
        /// <summary>
        /// Appended to the unknown-command and missing-argument messages, so it should list the
        /// words that Run_command accepts.
        /// </summary>
        private const string COMMANDS =
            "commands: messages, config_garden TYPE LENGTH WIRE open|close, wire WIRE, length LENGTH, " +
            "garden_type TYPE, inverse open|close, leds BITMAP open|close, drive LDIR RDIR LPWM RPWM, " +
            "params, close_all, a2d, scan, connect NAME, disconnect, terminate, " +
            "upgrade FILE TARGET MAJOR.MINOR.PATCH [force], quit";
        /// <summary>
        /// The A2D reply sets no acknowledge, so the answer is read after this wait.
        /// </summary>
        private const int A2D_WAIT_TIME = 500;

        public static void Main(string[] args)
        {
            // Any first argument other than usb or ble prints the usage and exits with code 1.
            if (args.Length == 0 || (args[0] != "usb" && args[0] != "ble"))
            {
                Console.WriteLine(USAGE);
                Environment.Exit(1);
            }
            Manager.Event_published += Print_event;
            // A second argument names the port; without one, RobotAPI uses the BLE fixed port or
            // the first port found.
            AteAPI ate = AteAPI.Instance(
                args[0] == "ble" ? GlobalVariables.ConnectionType.Ble : GlobalVariables.ConnectionType.Serial_port,
                args.Length > 1 ? args[1] : null);

            string line;
            // Stops at end of input, where ReadLine returns null, or at quit with surrounding
            // spaces trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    // Empty entries are removed, so "wire   X" gives ["wire", "X"] and a blank
                    // line gives no words.
                    Run_command(ate, line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception error)
                {
                    // A parse error, a missing file or a link failure ends only this command, not
                    // the loop.
                    Console.WriteLine("error: " + error.Message);
                }
            }
        }

        private static void Run_command(AteAPI ate, string[] words)
        {
            if (words.Length == 0) return;
            switch (words[0])
            {
                case "messages":
                    foreach (GlobalVariables.ApiMessageCommandType message in ate.Build_api_messages())
                    {
                        Console.WriteLine(message.name + " " + message.id);
                        foreach (GlobalVariables.ApiMessageCommandType sub_command in message.sub_commands ?? new List<GlobalVariables.ApiMessageCommandType>())
                            Console.WriteLine("  " + sub_command.name + " " + sub_command.id);
                    }
                    break;
                case "config_garden":
                    Print_result(ate.Ate_config_garden(Parse<AteAPI.GardenType>(words, 1), Parse<AteAPI.GardenLength>(words, 2), Parse<AteAPI.WireThickness>(words, 3), Parse_open(words, 4)));
                    break;
                case "wire":
                    Print_result(ate.Ate_config_wire(Parse<AteAPI.WireThickness>(words, 1)));
                    break;
                case "length":
                    // Uses the overload of Ate_config_garden that takes only a length.
                    Print_result(ate.Ate_config_garden(Parse<AteAPI.GardenLength>(words, 1)));
                    break;
                case "garden_type":
                    Print_result(ate.Ate_config_garden_type(Parse<AteAPI.GardenType>(words, 1)));
                    break;
                case "inverse":
                    Print_result(ate.Inverse_garden(Parse_open(words, 1)));
                    break;
                case "leds":
                    // Enum.TryParse also accepts digits and comma-separated names, so the bitmap
                    // can be given as a number or as names joined by commas before the cast to
                    // int.
                    Print_result(ate.Open_leds((int)Parse<AteAPI.AteLeds>(words, 1), Parse_open(words, 2)));
                    break;
                case "drive":
                    // byte.Parse throws for a pwm outside 0 to 255, and Main reports it;
                    // Drive_motors_enable returns nothing, so only "sent" is printed.
                    ate.Drive_motors_enable((byte)Parse<AteAPI.MotorDirection>(words, 1), (byte)Parse<AteAPI.MotorDirection>(words, 2), byte.Parse(Argument(words, 3)), byte.Parse(Argument(words, 4)));
                    Console.WriteLine("sent");
                    break;
                case "params":
                    Print_result(ate.Get_ate_parameters());
                    // Reads back the values that the Miscellaneous reply stored, indexed by
                    // AteParametersIndex.
                    foreach (AteAPI.AteParametersIndex index in Enum.GetValues<AteAPI.AteParametersIndex>())
                        Console.WriteLine(index + " " + ate.Response_info[(int)AteAPI.ApiMessageId.Miscellaneous].api_parameters[(int)index].parameter);
                    break;
                case "close_all":
                    Print_result(ate.Close_all_gardens());
                    break;
                case "a2d":
                    // First throws when the catalogue has no message named A2d, and Main then
                    // reports it.
                    GlobalVariables.ApiMessageCommandType a2d = ate.Build_api_messages().First(message => message.name == AteAPI.ApiMessageId.A2d.ToString());
                    // With no config and sub ids of 0, the payload is two zero bytes.
                    ate.Robot_packet_send(ate.Robot_prepare_packet_to_send(a2d.id, 0, 0, null, 0, 0, 0));
                    // The receive thread fills A2d_parameters when the reply arrives; any value
                    // not received within the wait still shows what was there before.
                    Thread.Sleep(A2D_WAIT_TIME);
                    foreach (AteAPI.A2dIndex index in Enum.GetValues<AteAPI.A2dIndex>())
                        Console.WriteLine(index + " " + ate.A2d_parameters[(int)index]);
                    break;
                case "scan":
                    Console.WriteLine(string.Join(",", Ble_device(ate).Scan()));
                    break;
                case "connect":
                    // Works on any link: the base Connect only opens the port, and a link type may
                    // override it.
                    ate.Communication_device.Connect(Argument(words, 1));
                    Console.WriteLine("sent");
                    break;
                case "disconnect":
                    Ble_device(ate).Disconnect();
                    Console.WriteLine("sent");
                    break;
                case "terminate":
                    Ble_device(ate).Terminate();
                    Console.WriteLine("sent");
                    break;
                case "upgrade":
                    Upgrade(ate, words);
                    break;
                default:
                    Console.WriteLine("unknown command " + words[0] + "; " + COMMANDS);
                    break;
            }
        }

        //======================================================
        //======================================================
        /// <summary>
        /// upgrade FILE TARGET MAJOR.MINOR.PATCH [force]: the whole file is one STM32
        /// image, downloaded with a per-block crc check, then activated.
        /// </summary>
        //======================================================
        //======================================================
        private static void Upgrade(AteAPI ate, string[] words)
        {
            // The whole file is read into memory and becomes one image.
            byte[] file_data = File.ReadAllBytes(Argument(words, 1));
            GlobalVariables.PackerFile.PackerTargetType target = Parse<GlobalVariables.PackerFile.PackerTargetType>(words, 2);
            // "1.2.3" gives [1, 2, 3]; "1.2" fails the length check, and "1.x.3" makes int.Parse
            // throw.
            int[] version = Argument(words, 3).Split('.').Select(int.Parse).ToArray();
            if (version.Length != 3) throw new ArgumentException("the version is MAJOR.MINOR.PATCH");
            // Both are passed by ref to Crc_compute and are not read again here.
            int crc_offset = 0;
            List<int> crc_calc = new List<int>();
            Packer.Fw_file file = new Packer.Fw_file
            {
                target = target,
                size = file_data.Length,
                crc = new RkSoftwareProgrammerCrc().Crc_compute(file_data, ref crc_offset, ref crc_calc, "stm32fast"),
                major = version[0],
                minor = version[1],
                patch = version[2],
                STM32 = 1
            };

            CommunicationType device = ate.Communication_device;
            RkSoftwareProgrammer programmer = RkSoftwareProgrammer.Instance(ref device);
            // Force is set only when the fifth word is exactly force.
            RkSoftwareProgrammer.RkSoftwareProgrammerResultType result = programmer.Download_to_flash_buffer(file, file_data, words.Length > 4 && words[4] == "force", true);
            // The image is activated only after a successful download.
            if (result == RkSoftwareProgrammer.RkSoftwareProgrammerResultType.Success) programmer.Finish_dfu();
            // The result text comes from a one-entry map of target to result; TrimStart drops any
            // leading whitespace.
            Console.WriteLine(programmer.Prepare_user_result_info(
                new Dictionary<GlobalVariables.PackerFile.PackerTargetType, RkSoftwareProgrammer.RkSoftwareProgrammerResultType> { { target, result } }).TrimStart());
        }

        private static string Argument(string[] words, int index)
        {
            // For example, "wire" alone fails with "wire misses argument 1" followed by the
            // command list.
            if (words.Length <= index) throw new ArgumentException(words[0] + " misses argument " + index + "; " + COMMANDS);
            return words[index];
        }

        private static T Parse<T>(string[] words, int index) where T : struct, Enum
        {
            // The match is case-sensitive, and numeric text parses too, even for a value the enum
            // does not name.
            if (!Enum.TryParse(Argument(words, index), out T value))
                throw new ArgumentException(words[index] + " is not one of " + string.Join(", ", Enum.GetNames<T>()));
            return value;
        }

        private static bool Parse_open(string[] words, int index)
        {
            // Any other GardenState name that parses gives false.
            return Parse<AteAPI.GardenState>(words, index) == AteAPI.GardenState.open;
        }

        private static BLE Ble_device(AteAPI ate)
        {
            // On a Usb link, commands that need BLE fail with this message instead of a null
            // reference.
            return ate.Communication_device as BLE ?? throw new InvalidOperationException("this command needs the ble link");
        }

        private static void Print_result(bool acknowledged)
        {
            Console.WriteLine(acknowledged ? "acknowledged" : "no acknowledge");
        }

        private static void Print_event(object published_event)
        {
            // Other event types are ignored; Progress is printed rounded, so 42.6 shows as 43.
            if (published_event is ServerSettingEvent setting)
                Console.WriteLine("ports: " + string.Join(",", setting.Server_com_ports));
            else if (published_event is UpdateProgressBarEvent progress)
                Console.WriteLine(progress.Proces_state + " " + progress.Progress.ToString("0") + "% " + progress.Text);
        }
    }
}
