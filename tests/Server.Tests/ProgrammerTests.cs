/*
 * Runs firmware updates through the RkSoftwareProgrammer on the shared Bench link and checks the
 * result type each case returns. Image makes a fixed pseudo-random image, and Fw_file describes it
 * with its stm32fast CRC and a major version; each test uses its own major. Tests that hand the
 * programmer another link through Instance give bench.Device back in finally, because the Bench
 * collection shares the programmer with AteTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Server.Events;
using Xunit;
using static Server.RkSoftwareProgrammer;

namespace Server.Tests
{
    [Collection("bench")]
    public class ProgrammerTests
    {
        private readonly Bench bench;

        public ProgrammerTests(Bench bench)
        {
            this.bench = bench;
        }

        /// <summary>
        /// Three blocks and a part, a multiple of 4 bytes as the STM32 crc needs.
        /// </summary>
        private static byte[] Image()
        {
            // 3 × 4096 + 1000 = 13288 bytes, which divides by 4; seed 7 gives the same bytes on
            // every run.
            byte[] image = new byte[3 * 4096 + 1000];
            new Random(7).NextBytes(image);
            return image;
        }

        private static Packer.Fw_file Fw_file(byte[] image, int major)
        {
            // A fresh offset and word list make the CRC a single pass over the whole image, the
            // value the download must match.
            int crc_offset = 0;
            List<int> crc_calc = new List<int>();
            return new Packer.Fw_file
            {
                target = GlobalVariables.PackerFile.PackerTargetType.Controller,
                size = image.Length,
                crc = new RkSoftwareProgrammerCrc().Crc_compute(image, ref crc_offset, ref crc_calc, "stm32fast"),
                major = major,
                STM32 = 1
            };
        }

        [Fact]
        public void Update_downloads_and_uploads_then_the_version_is_current()
        {
            byte[] image = Image();
            Packer.Fw_file file = Fw_file(image, 2);
            // The count taken before the first download limits the progress check to events this
            // test published.
            int events = bench.Events.Count;

            Assert.Equal(RkSoftwareProgrammerResultType.Success, bench.Programmer.Download_to_flash_buffer(file, image, false, true));
            lock (bench.Events)
            {
                List<string> progress = bench.Events.Skip(events).OfType<UpdateProgressBarEvent>().Select(e => e.Text).ToList();
                Assert.Contains("Download burning file to Controller", progress);
                Assert.Contains("Upload burning file to Controller", progress);
            }
            // A second run with the same major returns Version_is_current; with the third argument
            // true the same image is written again and succeeds.
            Assert.Equal(RkSoftwareProgrammerResultType.Version_is_current, bench.Programmer.Download_to_flash_buffer(file, image, false, true));
            Assert.Equal(RkSoftwareProgrammerResultType.Success, bench.Programmer.Download_to_flash_buffer(file, image, true, true));
        }

        [Fact]
        public void A_crc_that_does_not_match_the_image_fails_the_download()
        {
            byte[] image = Image();
            Packer.Fw_file file = Fw_file(image, 3);
            // Flipping one bit of the CRC leaves the image unchanged, so only the check against it
            // fails.
            file.crc ^= 1;
            Assert.Equal(RkSoftwareProgrammerResultType.Download_to_target_failed, bench.Programmer.Download_to_flash_buffer(file, image, true, true));
        }

        [Fact]
        public void No_device_answering_gives_no_response()
        {
            // This ComPort is never given port parameters or opened, so nothing can answer.
            CommunicationType silent = new ComPort(new AutoResetEvent(false));
            try
            {
                // bench.Programmer is then expected to use this link, and the finally hands
                // bench.Device back for the tests that follow.
                RkSoftwareProgrammer.Instance(ref silent);
                byte[] image = Image();
                Assert.Equal(RkSoftwareProgrammerResultType.No_response, bench.Programmer.Download_to_flash_buffer(Fw_file(image, 4), image));
            }
            finally
            {
                RkSoftwareProgrammer.Instance(ref bench.Device);
            }
        }

        [Fact]
        public void A_second_link_handed_to_the_programmer_carries_the_update()
        {
            using Stand_in second = new Stand_in("usb", "COM8", "1.0.0");
            CommunicationType link = new ComPort(new AutoResetEvent(false));
            // The port is the COM8 file in the second process's directory, at 57600 baud.
            link.Update_port_parameters(Path.Combine(second.Directory_path, "COM8"), 57600);
            Assert.True(link.Try_open());
            try
            {
                RkSoftwareProgrammer.Instance(ref link);
                byte[] image = Image();
                // Success here shows the update went over link, to the second process.
                Assert.Equal(RkSoftwareProgrammerResultType.Success, bench.Programmer.Download_to_flash_buffer(Fw_file(image, 5), image, false, true));
            }
            finally
            {
                RkSoftwareProgrammer.Instance(ref bench.Device);
                link.Close();
            }
        }

        [Fact]
        public void A_frame_that_passes_the_checksum_but_is_no_dfu_message_is_dropped()
        {
            // The frame's checksum over its single 0xFF byte is valid, yet the event must stay
            // unset for 500 ms.
            bench.Receive(RkSoftwareProgrammer.build_message_packet(new byte[] { 0xFF }));
            Assert.False(RkSoftwareProgrammer.incoming_packet_auto_reset_event.WaitOne(500));
        }

        [Fact]
        public void Result_info_has_a_line_per_target()
        {
            string text = bench.Programmer.Prepare_user_result_info(new Dictionary<GlobalVariables.PackerFile.PackerTargetType, RkSoftwareProgrammerResultType>
            {
                { GlobalVariables.PackerFile.PackerTargetType.Controller, RkSoftwareProgrammerResultType.Success },
                { GlobalVariables.PackerFile.PackerTargetType.UI_app, RkSoftwareProgrammerResultType.Crc_validation_error }
            });
            // Each entry becomes a line led by a newline, in the dictionary's order, with the
            // target and result names written out as text.
            Assert.Equal(Environment.NewLine + "Controller : upgarde success" + Environment.NewLine + "Ui app : Crc validation error", text);
        }
    }
}
