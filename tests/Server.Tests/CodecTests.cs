/*
 * Checks the codec pieces without a device: the programmer's checksum, the STM32 CRC across calls,
 * the DFU frame layout, and the XML round trip of SerializableStringDictionary on its own and as a
 * property. Each expected value is a worked case the code must reproduce.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Xunit;

namespace Server.Tests
{
    public class CodecTests
    {
        [Fact]
        public void Encode_is_the_inverted_byte_sum()
        {
            // 1 + 2 = 3, which inverted in a byte is 0xFC; the first argument changes none of
            // these results.
            Assert.Equal(0xFC, RkSoftwareProgrammerCrc.Encode(50, new List<byte> { 0x01, 0x02 }));
            // 0xFF + 0x02 = 0x101 keeps only its low byte 0x01, inverted 0xFE; an empty list sums
            // to 0 and gives 0xFF.
            Assert.Equal(0xFE, RkSoftwareProgrammerCrc.Encode(22, new List<byte> { 0xFF, 0x02 }));
            Assert.Equal(0xEF, RkSoftwareProgrammerCrc.Encode(1, new List<byte> { 0x10 }));
            Assert.Equal(0xFF, RkSoftwareProgrammerCrc.Encode(50, new List<byte>()));
        }

        [Fact]
        public void Stm32fast_crc_is_crc32_mpeg2_and_rolls_over_blocks()
        {
            byte[] bytes = Encoding.ASCII.GetBytes("12345678");
            int crc_offset = 0;
            List<int> crc_calc = new List<int>();
            // The whole ASCII string in a single call gives 0x49E3C2FB; crc_offset and crc_calc
            // start at 0 and empty because they carry progress from one call to the next.
            Assert.Equal(0x49E3C2FBu, new RkSoftwareProgrammerCrc().Crc_compute(bytes, ref crc_offset, ref crc_calc, "stm32fast"));

            // As the programmer checks each block: a new instance per poll, the words kept.
            crc_offset = 0;
            crc_calc = new List<int>();
            // The first 4 bytes and then all 8, with the offset and words kept, give the same
            // value as one call, so the state lives in the ref arguments rather than the instance.
            new RkSoftwareProgrammerCrc().Crc_compute(bytes.Take(4).ToArray(), ref crc_offset, ref crc_calc, "stm32fast");
            Assert.Equal(0x49E3C2FBu, new RkSoftwareProgrammerCrc().Crc_compute(bytes, ref crc_offset, ref crc_calc, "stm32fast"));

            // One instance, called again as the data grows.
            RkSoftwareProgrammerCrc rolling = new RkSoftwareProgrammerCrc();
            crc_offset = 0;
            crc_calc = new List<int>();
            rolling.Crc_compute(bytes.Take(4).ToArray(), ref crc_offset, ref crc_calc, "stm32fast");
            // Reusing one instance must give the same value too.
            Assert.Equal(0x49E3C2FBu, rolling.Crc_compute(bytes, ref crc_offset, ref crc_calc, "stm32fast"));
        }

        [Fact]
        public void Build_message_packet_frames_a_dfu_message()
        {
            // The frame is 0xAA, the length 3 in two bytes high first, 0x00 0x00 0x32, the
            // payload, then ~(1+2+3) = 0xF9.
            Assert.Equal(new byte[] { 0xAA, 0x00, 0x03, 0x00, 0x00, 0x32, 0x01, 0x02, 0x03, 0xF9 },
                RkSoftwareProgrammer.build_message_packet(new byte[] { 0x01, 0x02, 0x03 }));

            byte[] packet = RkSoftwareProgrammer.build_message_packet(new byte[300]);
            // 300 is 0x012C in the length bytes, and 300 zero bytes sum to 0, so the checksum is
            // 0xFF.
            Assert.Equal(new byte[] { 0xAA, 0x01, 0x2C, 0x00, 0x00, 0x32 }, packet.Take(6));
            Assert.Equal(0xFF, packet[^1]);
        }

        [Fact]
        public void Serializable_string_dictionary_round_trips_through_xml()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SerializableStringDictionary));
            SerializableStringDictionary dictionary = new SerializableStringDictionary();
            dictionary["port"] = "COM7";
            dictionary["robot"] = "Mo1003";
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, dictionary);

            SerializableStringDictionary read = (SerializableStringDictionary)serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal("COM7", read["port"]);
            Assert.Equal("Mo1003", read["robot"]);
            Assert.Equal(2, read.Count);

            // A Pair with only a Value attribute fails to read, and XmlSerializer wraps the
            // FormatException in an InvalidOperationException.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => serializer.Deserialize(
                new StringReader("<SerializableStringDictionary><Pair Value=\"COM7\" /></SerializableStringDictionary>")));
            Assert.IsType<FormatException>(error.InnerException);

            // As a property, under its own element name, and empty.
            XmlSerializer settings_serializer = new XmlSerializer(typeof(Settings));
            writer = new StringWriter();
            settings_serializer.Serialize(writer, new Settings { Ports = dictionary, Empty = new SerializableStringDictionary(), Robot = "Mo1001" });
            // As fields of Settings, each dictionary is read back under its own element, and the
            // empty one comes back with a Count of 0.
            Settings settings = (Settings)settings_serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal("COM7", settings.Ports["port"]);
            Assert.Equal(0, settings.Empty.Count);
            Assert.Equal("Mo1001", settings.Robot);
        }

        public class Settings
        {
            public SerializableStringDictionary Ports;
            public SerializableStringDictionary Empty;
            public string Robot;
        }
    }
}
