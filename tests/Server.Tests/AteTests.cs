/*
 * Drives the ATE board through AteAPI on the shared Bench fixture and checks each command in one
 * of two ways: by the values the board reports back through Get_ate_parameters or the A2d answer,
 * or by the lines the Robot process prints after a mark taken before the command. Ate_parameters
 * gives the read-back and Garden_current the expected current. The last test feeds raw frames into
 * the link's buffer with Bench.Receive to check how acknowledges are matched. Because the board
 * state carries over between tests, each test that reads garden values first configures the
 * gardens it reads.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Server.Events;
using Xunit;
using static Server.AteAPI;

namespace Server.Tests
{
    /// <summary>
    /// Being in the bench collection makes xUnit hand this class the one Bench it shares with
    /// ProgrammerTests, and run these tests one at a time with theirs.
    /// </summary>
    [Collection("bench")]
    public class AteTests
    {
        /// <summary>
        /// 0x0103 is 259, the Mainboard_version the start test sees printed.
        /// </summary>
        private const int MAINBOARD_VERSION = 0x0103;
        private readonly Bench bench;
        private AteAPI Ate { get { return bench.Ate; } }

        public AteTests(Bench bench)
        {
            this.bench = bench;
        }

        /// <summary>
        /// Garden A state, garden B state, last garden, mainboard version, garden current.
        /// </summary>
        private int[] Ate_parameters()
        {
            Assert.True(Ate.Get_ate_parameters());
            // The answer lands in the Miscellaneous entry of Response_info, in the order the
            // summary lists, so index 3 is the version and index 4 the current.
            return Ate.Response_info[(int)ApiMessageId.Miscellaneous].api_parameters.Select(value => value.parameter).ToArray();
        }

        /// <summary>
        /// The stand-in's garden current in mA: 10 V over 1 ohm plus length times wire ohms.
        /// </summary>
        private static int Garden_current(GardenLength length, WireThickness wire)
        {
            // Integer division truncates: for 100 m on Two_ohm the start test expects 3333, which
            // is 10000 / 3, so the product here is 2.
            return 10000 / (1 + (int)length * (int)wire);
        }

        [Fact]
        public void Usb_lists_only_the_robot_port_and_opens_it()
        {
            lock (bench.Events)
                Assert.Equal(new[] { "COM7" }, bench.Events.OfType<ServerSettingEvent>().First().Server_com_ports);
            Assert.True(bench.Device.Is_open());
            // Closed, it opens again on the next command.
            Assert.True(bench.Device.Close());
            Assert.True(Ate.Close_all_gardens());
        }

        [Fact]
        public void Config_garden_shows_in_the_ate_parameters()
        {
            // Closing both gardens first makes garden B's state 0, whatever an earlier test left
            // open.
            Assert.True(Ate.Close_all_gardens());
            Assert.True(Ate.Ate_config_garden(GardenType.A, GardenLength.One_hundred_meter, WireThickness.Two_ohm, true));
            // Expected: A open, B closed, last garden 1, version 259, and the current for 100 m on
            // Two_ohm.
            Assert.Equal(new[] { 1, 0, 1, MAINBOARD_VERSION, Garden_current(GardenLength.One_hundred_meter, WireThickness.Two_ohm) }, Ate_parameters());
        }

        [Fact]
        public void Wire_and_length_switches_change_the_garden_current()
        {
            Assert.True(Ate.Ate_config_garden(GardenType.A, GardenLength.One_hundred_meter, WireThickness.One_ohm, true));
            // Ate_config_wire and the one-argument Ate_config_garden each change one factor and
            // keep the other, as the second check with Three_ohm still in place shows.
            Assert.True(Ate.Ate_config_wire(WireThickness.Three_ohm));
            Assert.Equal(Garden_current(GardenLength.One_hundred_meter, WireThickness.Three_ohm), Ate_parameters()[4]);
            Assert.True(Ate.Ate_config_garden(GardenLength.Five_hundred_meter));
            Assert.Equal(Garden_current(GardenLength.Five_hundred_meter, WireThickness.Three_ohm), Ate_parameters()[4]);
        }

        [Fact]
        public void Garden_type_switch_reaches_the_board()
        {
            int mark = bench.Robot.Mark;
            Assert.True(Ate.Ate_config_garden_type(GardenType.A));
            // Both waits search from the same mark, and the trailing space keeps the text from
            // matching a longer number such as type 10.
            bench.Robot.Wait_for("board: type 1 ", mark);
            Assert.True(Ate.Ate_config_garden_type(GardenType.B));
            bench.Robot.Wait_for("board: type 2 ", mark);
        }

        [Fact]
        public void Open_leds_sets_and_clears_the_bitmap()
        {
            int mark = bench.Robot.Mark;
            // False clears the given bits; clearing all four first keeps LEDs set by an earlier
            // test out of the printed bitmap.
            Assert.True(Ate.Open_leds((int)(AteLeds.Led_2 | AteLeds.Led_3 | AteLeds.Led_4 | AteLeds.Led_5), false));
            Assert.True(Ate.Open_leds((int)(AteLeds.Led_2 | AteLeds.Led_4), true));
            // Setting Led_2 and Led_4 prints 5, and clearing Led_2 then leaves 4, so the board
            // prints the bitmap as a number.
            bench.Robot.Wait_for("leds 5", mark);
            Assert.True(Ate.Open_leds((int)AteLeds.Led_2, false));
            bench.Robot.Wait_for("leds 4", mark);
        }

        [Fact]
        public void Capsize_garden_opens_the_opposite_garden()
        {
            Assert.True(Ate.Close_all_gardens());
            Assert.True(Ate.Ate_config_garden(GardenType.A, GardenLength.One_hundred_meter, WireThickness.One_ohm, true));
            Assert.True(Ate.Inverse_garden(true));
            // After the inverse both gardens are open and the last garden is 2.
            Assert.Equal(new[] { 1, 1, 2 }, Ate_parameters().Take(3));
        }

        [Fact]
        public void Close_all_gardens_closes_both_and_stops_the_current()
        {
            Assert.True(Ate.Ate_config_garden(GardenType.A, GardenLength.One_hundred_meter, WireThickness.One_ohm, true));
            Assert.True(Ate.Ate_config_garden(GardenType.B, GardenLength.One_hundred_meter, WireThickness.One_ohm, true));
            Assert.True(Ate.Close_all_gardens());
            int[] parameters = Ate_parameters();
            Assert.Equal(new[] { 0, 0 }, parameters.Take(2));
            // The current at index 4 drops to 0 once both gardens are closed.
            Assert.Equal(0, parameters[4]);
        }

        [Fact]
        public void Drive_motors_enable_reaches_the_board()
        {
            int mark = bench.Robot.Mark;
            Ate.Drive_motors_enable((byte)MotorDirection.Forward, (byte)MotorDirection.Backwards, 50, 60);
            // Forward and Backwards show as directions 1 and 2, and the pwm values pass through
            // unchanged.
            bench.Robot.Wait_for("drive motors: left direction 1 pwm 50, right direction 2 pwm 60", mark);
        }

        [Fact]
        public void A2d_answer_lands_in_a2d_parameters()
        {
            Assert.True(Ate.Ate_config_garden(GardenType.A, GardenLength.Two_hundred_meter, WireThickness.One_ohm, true));
            // Zeroing the array lets the poll below tell the new answer from an old one.
            Array.Clear(Ate.A2d_parameters);
            GlobalVariables.ApiMessageCommandType a2d = Ate.Build_api_messages().Single(message => message.name == "A2d");
            Assert.True(Ate.Robot_packet_send(Ate.Robot_prepare_packet_to_send(a2d.id, 0, 0, null, 0, 0, 0)));
            // Polls up to 40 times at 50 ms, 2 s in all, while the current is still 0, since the
            // answer arrives after Robot_packet_send returns.
            for (int i = 0; i < 40 && Ate.A2d_parameters[(int)A2dIndex.Garden_current] == 0; i++) Thread.Sleep(50);
            Assert.Equal(Garden_current(GardenLength.Two_hundred_meter, WireThickness.One_ohm), Ate.A2d_parameters[(int)A2dIndex.Garden_current]);
            Assert.Equal(MAINBOARD_VERSION, Ate.A2d_parameters[(int)A2dIndex.Mainboard_version]);
        }

        [Fact]
        public void Build_api_messages_lists_the_ids_and_miscellaneous_sub_commands()
        {
            var messages = Ate.Build_api_messages();
            // messages[2] is Miscellaneous, and its first sub-command 0x4A is 74, the
            // Ate_config_garden id the start test prints.
            Assert.Equal(new[] { 1, 24, 22 }, messages.Select(message => message.id));
            Assert.Equal(new[] { 0x4A, 0x4D, 0x4C, 0x4E, 0x50, 0x51 }, messages[2].sub_commands.Select(sub_command => sub_command.id));
        }

        [Fact]
        public void A_frame_with_a_bad_checksum_is_dropped_and_an_early_acknowledge_counts()
        {
            // Close_all_garden's acknowledge, as the link's incoming handler stores it.
            byte[] acknowledge = { 0xAA, 2, 0, 22, 0, 0, 0, 0x4B, 0xFF ^ 0x4B };
            byte[] bad_checksum = (byte[])acknowledge.Clone();
            // Flipping the low bit of the last byte breaks only the checksum.
            bad_checksum[^1] ^= 1;
            Assert.False(Acknowledged_after_receiving(bad_checksum));
            Assert.True(Acknowledged_after_receiving(acknowledge));

            // The reply that comes before the sender waits.
            bench.Receive(acknowledge);
            // The pause lets the receiving side take the frame before anyone waits, so the wait
            // below can only succeed on a stored acknowledge.
            Thread.Sleep(200);
            Assert.True(Ate.Wait_for_acknowledge(1000));
        }

        private bool Acknowledged_after_receiving(byte[] frame)
        {
            // A zero wait first takes any acknowledge left from an earlier frame, which the test
            // above shows would otherwise count, so only this frame decides the result.
            Ate.Wait_for_acknowledge(0);
            Task<bool> waiting = Task.Run(() => Ate.Wait_for_acknowledge(1000));
            // The pause lets the task block before the frame arrives; Result is true only if the
            // frame was taken as an acknowledge within 1000 ms.
            Thread.Sleep(200);
            bench.Receive(frame);
            return waiting.Result;
        }
    }
}
