//*******************************************************************************
// The device stand-in: not the real hardware, a plain console program that plays
// the ATE test board with the robot's firmware updater (usb PORT [major.minor.patch])
// or the BLE bridge in front of them (ble NAME,NAME,...). It serves a pseudo
// terminal linked as the port name in the working directory, parses the frames with
// its own code (not the server's framing or CRC code), and prints each request and
// its answer.
//*******************************************************************************
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Google.Protobuf;
using Server;

namespace Robot
{
    public static class Program
    {
        //******************************************************
        // Constants
        //******************************************************
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const byte START_BYTE = 0xAA;
        private const byte DFU_ID = 0x32;
        private const int A2D_ID = 1;
        private const int MISCELLANEOUS_ID = 22;
        private const int DRIVE_MOTOR_ID = 24;
        private const uint BLOCK_SIZE = 4096;
        private const ushort MAINBOARD_VERSION = 0x0103;
        private const string BLE_PORT = "COM101";

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);

        //******************************************************
        // Global variabes
        //******************************************************
        private static int master;
        private static readonly byte[] chunk = new byte[4096];
        private static int chunk_length;
        private static int chunk_index;

        // The BLE bridge
        private static string robot_names;
        private static bool connected;

        // The ATE board
        private static int garden_type;
        private static int garden_length;
        private static int wire_thickness = 1;
        private static int garden_a;
        private static int garden_b;
        private static int last_garden;
        private static int leds;

        // The firmware updater
        private static readonly Dictionary<FwType, FwInfo> current = new Dictionary<FwType, FwInfo>();
        private static FwInfo pending = new FwInfo();
        private static readonly List<byte> flash_buffer = new List<byte>();
        private static uint fbuff_start_addr;
        private static uint target_start_addr;
        private static uint target_offset;
        private static bool loading;

        public static void Main(string[] args)
        {
            uint[] version = (args.Length > 2 ? args[2] : "1.0.0").Split('.').Select(uint.Parse).ToArray();
            foreach (FwType target in Enum.GetValues<FwType>())
                current[target] = new FwInfo { Target = target, Major = version[0], Minor = version[1], Patch = version[2] };
            if (args.Length > 1 && args[0] == "usb")
            {
                File.WriteAllText("Win32_PnPEntity", "STMicroelectronics Virtual COM Port (" + args[1] + ")\n");
                Open_port(args[1]);
                connected = true;
            }
            else if (args.Length > 1 && args[0] == "ble")
            {
                robot_names = args[1];
                Open_port(BLE_PORT);
            }
            else
            {
                Console.WriteLine("usage: Robot usb PORT [major.minor.patch] | Robot ble NAME,NAME,...");
                Environment.Exit(1);
            }

            while (true)
            {
                byte first = Next_byte();
                if (first == '$' && robot_names != null)
                    Bridge_command();
                else if (first == START_BYTE && connected)
                    Serve_frame();
            }
        }

        //======================================================
        //======================================================
        /// <summary>
        /// Opens a pseudo terminal and links the port name to it. The stand-in keeps the
        /// terminal's other end open, in raw mode, so it serves on while the program
        /// closes and reopens the port.
        /// </summary>
        //======================================================
        //======================================================
        private static void Open_port(string port_name)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo terminal");
            string terminal = Marshal.PtrToStringAnsi(ptsname(master));
            int terminal_end = open(terminal, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(terminal_end, termios);
            cfmakeraw(termios);
            tcsetattr(terminal_end, 0, termios);
            File.Delete(port_name);
            File.CreateSymbolicLink(port_name, terminal);
            Console.WriteLine("serving " + port_name + " on " + terminal);
        }

        private static byte Next_byte()
        {
            while (chunk_index == chunk_length)
            {
                chunk_length = Math.Max(0, (int)read(master, chunk, chunk.Length));
                chunk_index = 0;
                if (chunk_length == 0) Thread.Sleep(10);
            }
            return chunk[chunk_index++];
        }

        private static byte[] Next_bytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++) bytes[i] = Next_byte();
            return bytes;
        }

        private static byte Checksum(byte[] payload)
        {
            return (byte)~payload.Sum(b => b);
        }

        private static void Write_frame(byte[] header, byte[] payload)
        {
            byte[] frame = header.Concat(payload).Append(Checksum(payload)).ToArray();
            write(master, frame, frame.Length);
        }

        //======================================================
        //======================================================
        /// <summary>
        /// The bridge's text commands: $SCAN, $CONNECT NAME, $DISCONNECT, $TERMINATE.
        /// </summary>
        //======================================================
        //======================================================
        private static void Bridge_command()
        {
            string command = "$" + Encoding.ASCII.GetString(chunk, chunk_index, chunk_length - chunk_index).TrimEnd('\0');
            chunk_index = chunk_length;
            Console.WriteLine("request " + command);
            if (command == "$SCAN")
            {
                // Each robot is answered as the scan finds it, so the reply comes in pieces.
                string[] names = robot_names.Split(',');
                for (int i = 0; i < names.Length; i++)
                {
                    byte[] answer = Encoding.ASCII.GetBytes(i == 0 ? names[i] : "," + names[i]);
                    write(master, answer, answer.Length);
                    Thread.Sleep(100);
                }
                Console.WriteLine("answer " + robot_names);
            }
            else if (command.StartsWith("$CONNECT "))
            {
                connected = robot_names.Split(',').Contains(command.Substring("$CONNECT ".Length));
                Console.WriteLine(connected ? "connected" : "no such robot");
            }
            else if (command == "$DISCONNECT")
            {
                connected = false;
                Console.WriteLine("disconnected");
            }
            else if (command == "$TERMINATE")
            {
                Environment.Exit(0);
            }
        }

        //======================================================
        //======================================================
        /// <summary>
        /// A frame whose bytes 3..5 are 00 00 32 is a firmware updater frame with a
        /// two-byte length at 1..2; else it is a robot frame with its length at 1.
        /// </summary>
        //======================================================
        //======================================================
        private static void Serve_frame()
        {
            byte[] header = new byte[] { START_BYTE }.Concat(Next_bytes(5)).ToArray();
            bool dfu = header[3] == 0 && header[4] == 0 && header[5] == DFU_ID;
            byte[] payload = Next_bytes(dfu ? header[1] << 8 | header[2] : header[1]);
            if (Next_byte() != Checksum(payload))
            {
                Console.WriteLine("request with a bad checksum, dropped");
                return;
            }
            if (dfu)
                Serve_dfu(DfuMessage.Parser.ParseFrom(payload));
            else
                Serve_robot(header, payload);
        }

        private static void Serve_robot(byte[] header, byte[] payload)
        {
            int message_id = header[3];
            Console.WriteLine("request message " + message_id + ": " + BitConverter.ToString(payload));
            if (message_id == DRIVE_MOTOR_ID)
            {
                Console.WriteLine("drive motors: left direction " + payload[2] + " pwm " + payload[3] + ", right direction " + payload[4] + " pwm " + payload[5]);
                return;
            }
            List<byte> answer = new List<byte>();
            if (message_id == A2D_ID)
            {
                // Sensor 0 is the mainboard version, sensor 3 the garden current.
                answer.Add(4);
                foreach (int sensor in new int[] { MAINBOARD_VERSION, 0, 0, Garden_current() })
                    answer.AddRange(new byte[] { (byte)(sensor >> 8), (byte)sensor });
            }
            else if (message_id == MISCELLANEOUS_ID)
            {
                answer.AddRange(payload.Take(2));
                Serve_miscellaneous(payload[0] << 8 | payload[1], payload.Skip(2).ToArray(), answer);
            }
            else
            {
                return;
            }
            Write_frame(header.Take(1).Append((byte)answer.Count).Concat(header.Skip(2)).ToArray(), answer.ToArray());
            Console.WriteLine("answer message " + message_id + ": " + BitConverter.ToString(answer.ToArray()));
            Console.WriteLine("board: type " + garden_type + " length " + garden_length + " wire " + wire_thickness +
                " A " + garden_a + " B " + garden_b + " last " + last_garden + " leds " + leds);
        }

        //======================================================
        //======================================================
        /// <summary>
        /// Sets the board as the sub-command says; the answer (the sub-command id, the
        /// acknowledge) carries the values that Get_ate_parameters asks for.
        /// </summary>
        //======================================================
        //======================================================
        private static void Serve_miscellaneous(int sub_command, byte[] config, List<byte> answer)
        {
            switch (sub_command)
            {
                case 0x4A: // Ate_config_garden: type, length, wire, open
                    garden_type = config[0];
                    garden_length = config[1];
                    wire_thickness = config[2];
                    Open_garden(garden_type, config[3]);
                    break;
                case 0x4B: // Close_all_garden
                    garden_a = 0;
                    garden_b = 0;
                    break;
                case 0x4C: // Open_leds: bitmap high byte first, open
                    int bitmap = config[0] << 8 | config[1];
                    leds = config[2] == 1 ? leds | bitmap : leds & ~bitmap;
                    break;
                case 0x4D: // Get_ate_parameters
                    int garden_current = Garden_current();
                    answer.AddRange(new byte[] { (byte)garden_a, (byte)garden_b, (byte)last_garden,
                        MAINBOARD_VERSION >> 8, MAINBOARD_VERSION & 0xFF, (byte)(garden_current >> 8), (byte)garden_current });
                    break;
                case 0x4E: // Switch_garden_type
                    garden_type = config[0];
                    break;
                case 0x4F: // Inverse_garden: the garden opposite the last one
                    garden_type = last_garden == 1 ? 2 : 1;
                    Open_garden(garden_type, config[0]);
                    break;
                case 0x50: // Switch_garden_length
                    garden_length = config[0];
                    break;
                case 0x51: // Switch_wire_thickness
                    wire_thickness = config[0];
                    break;
            }
        }

        /// <summary>
        /// Garden type 1 is A, 2 is B.
        /// </summary>
        private static void Open_garden(int garden, int open)
        {
            if (garden == 1) garden_a = open;
            if (garden == 2) garden_b = open;
            last_garden = garden;
        }

        /// <summary>
        /// The current in mA through the open garden's wire: 10 V over the wire's ohms per
        /// hundred meters times the length, plus 1 ohm of the board.
        /// </summary>
        private static int Garden_current()
        {
            if (garden_a == 0 && garden_b == 0) return 0;
            return 10000 / (1 + garden_length * wire_thickness);
        }

        //======================================================
        //======================================================
        /// <summary>
        /// The firmware updater: Data appends at the flash buffer's offset, and the target
        /// copy advances one block per target status poll.
        /// </summary>
        //======================================================
        //======================================================
        private static void Serve_dfu(DfuMessage request)
        {
            DfuMessage answer = new DfuMessage { Response = new Response { Val = ResponseType.Ok } };
            switch (request.MessageTypeCase)
            {
                case DfuMessage.MessageTypeOneofCase.GetFwInfo:
                    answer = new DfuMessage { FwInfo = request.GetFwInfo.Type == InfoType.Current ? current[request.GetFwInfo.WhichFw] : pending };
                    break;
                case DfuMessage.MessageTypeOneofCase.SetFwInfo:
                    if (request.SetFwInfo.Type == InfoType.Pending)
                        pending = request.SetFwInfo.Info;
                    else
                        current[request.SetFwInfo.Info.Target] = request.SetFwInfo.Info;
                    break;
                case DfuMessage.MessageTypeOneofCase.SetFwXstatus:
                    FwTransferStatus status = request.SetFwXstatus.Status;
                    if (request.SetFwXstatus.Type == TransferType.Fbuff)
                    {
                        fbuff_start_addr = status.StartAddr;
                        int offset = Math.Min((int)status.Offset, flash_buffer.Count);
                        flash_buffer.RemoveRange(offset, flash_buffer.Count - offset);
                    }
                    else
                    {
                        target_start_addr = status.StartAddr;
                        target_offset = status.Offset;
                    }
                    break;
                case DfuMessage.MessageTypeOneofCase.Data:
                    flash_buffer.AddRange(request.Data.Data_);
                    break;
                case DfuMessage.MessageTypeOneofCase.LoadToTarget:
                    target_offset = 0;
                    loading = true;
                    break;
                case DfuMessage.MessageTypeOneofCase.GetFwXstatus:
                    if (request.GetFwXstatus.Type == TransferType.Fbuff)
                    {
                        answer = new DfuMessage { FwXstatus = Transfer_status(fbuff_start_addr, (uint)flash_buffer.Count) };
                        break;
                    }
                    if (loading)
                    {
                        target_offset = Math.Min(target_offset + BLOCK_SIZE, pending.Size);
                        if (target_offset == pending.Size)
                        {
                            current[pending.Target] = pending;
                            loading = false;
                        }
                    }
                    answer = new DfuMessage { FwXstatus = Transfer_status(target_start_addr, target_offset) };
                    break;
            }
            byte[] payload = answer.ToByteArray();
            Write_frame(new byte[] { START_BYTE, (byte)(payload.Length >> 8), (byte)payload.Length, 0, 0, DFU_ID }, payload);
            Console.WriteLine("request " + (request.Data == null ? request.ToString() : "data of " + request.Data.Data_.Length + " bytes"));
            Console.WriteLine("answer " + answer);
        }

        private static FwTransferStatus Transfer_status(uint start_addr, uint offset)
        {
            return new FwTransferStatus { BlockSize = BLOCK_SIZE, StartAddr = start_addr, Offset = offset, CrcAtOffset = Crc32_mpeg2(flash_buffer.Take((int)offset)) };
        }

        /// <summary>
        /// CRC-32/MPEG-2: poly 0x04C11DB7, init 0xFFFFFFFF, most significant bit first, no
        /// final xor.
        /// </summary>
        private static uint Crc32_mpeg2(IEnumerable<byte> bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= (uint)b << 24;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            return crc;
        }
    }
}
