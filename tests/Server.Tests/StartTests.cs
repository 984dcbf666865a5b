/*
 * Runs the server's start as a separate process against a Robot process, once over USB and once
 * over BLE, feeds a script of commands on standard input, and matches the printed output.
 */
using System.IO;
using Xunit;

namespace Server.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_answers_a_script_of_commands_over_usb()
        {
            using Stand_in robot = new Stand_in("usb", "COM7", "1.0.0");
            File.WriteAllBytes(Path.Combine(robot.Directory_path, "image.bin"), new byte[5000]);
            string output = robot.Run_server(
                "messages\nconfig_garden A One_hundred_meter Two_ohm open\nparams\na2d\nbogus\nwire Nine\nlength\n" +
                "upgrade image.bin Monitor 2.0.0\nquit\n", "usb");

            // Only COM7 is listed, and messages prints each message with its id and
            // Miscellaneous's sub-commands indented.
            Assert.StartsWith("ports: COM7\nA2d 1\ndrive_motor 24\nMiscellaneous 22\n  Ate_config_garden 74\n", output);
            // config_garden prints two acknowledged lines, then params shows 259, which is 0x0103,
            // and 3333, which is 10000 / 3 for 100 m on Two_ohm.
            Assert.Contains("\nacknowledged\nacknowledged\nGarden_a_state 1\nGarden_b_state 0\nlast_garden 1\nMainboard_version 259\nGarden_current 3333\n", output);
            Assert.Contains("\nMainboard_version 259\nGarden_current 3333\nunknown command bogus; commands:", output);
            // A bad argument prints an error, and the script goes on to the next line.
            Assert.Contains("\nerror: Nine is not one of One_ohm, Two_ohm, Three_ohm\nerror: length misses argument 1;", output);
            Assert.Contains("burn 0% Upload burning file to Monitor\n", output);
            Assert.EndsWith("Monitor : upgarde success\n", output);
        }

        [Fact]
        public void Ble_scan_then_connect_and_a_command_through_the_bridge()
        {
            using Stand_in bridge = new Stand_in("ble", "Mo1001,Mo??02,Mo1001,Mo1003");
            File.WriteAllBytes(Path.Combine(bridge.Directory_path, "image.bin"), new byte[5000]);
            string output = bridge.Run_server(
                "scan\nconnect Mo1003\nupgrade image.bin UI_app 3.2.1\nclose_all\ndisconnect\nclose_all\nterminate\nquit\n", "ble");

            // The robot behind the bridge has the updater; not connected, the board answers
            // nothing and the command times out.
            Assert.StartsWith("Mo1001,Mo1003\nsent\n", output);
            // Of the four names advertised, scan prints Mo1001 and Mo1003 once each; the lines
            // then follow upgrade, close_all, disconnect, the second close_all and terminate in
            // order.
            Assert.EndsWith("Ui app : upgarde success\nacknowledged\nsent\nno acknowledge\nsent\n", output);
        }
    }
}
