using System;
using System.Collections.Generic;
using System.Linq;

namespace Server
{
    /// <summary>
    /// Holds the checksums for the link. The instance methods give an MSB-first CRC-32 with a
    /// lookup table, and the static Encode gives an inverted 8-bit additive sum used for frame
    /// checksums.
    /// </summary>
    public class RkSoftwareProgrammerCrc
    {
        long[] crc32_table;

        uint crc;
        uint crc_reset;

        public RkSoftwareProgrammerCrc(int poly = 0x04c11db7, uint crc_init = 0xffffffff)
        {
            this.crc32_table = generate_crc32_table(poly);
            this.crc = crc_init;
            this.crc_reset = crc_init;
        }

        long[] generate_crc32_table(int poly)
        {
            long c;
            List<long> crc_table = new List<long>();

            for (int n = 0; n < 256; n++)
            {
                // Each table entry starts from the byte placed in the top 8 bits. The work is done
                // in a long so the shifted-out bits do not overflow, and they are masked off after
                // 8 rounds.
                c = n << 24;
                for (int k = 0; k < 8; k++)
                {
                    if (((c & 0x80000000) >= 0x80000000))
                        c = (c << 1) ^ poly;
                    else
                        c = c << 1;
                }
                crc_table.Add(c & 0xffffffff);
            }

            return crc_table.ToArray();
        }

        public uint Crc_compute(byte[] byte_arr, ref int crc_offset, ref List<int> crc_calc, string algoritem = "zlib", string byte_order = "big")
        {
            if (algoritem == "stm32fast")
                crc = Crc_stm32_fast(byte_arr, "stm32fast", "big", ref crc_offset, ref crc_calc);

            return crc;
        }

        /// <summary>
        /// Takes the bytes in 4-byte big-endian words from crc_offset onward and adds them to
        /// crc_calc. It then runs the CRC over all of crc_calc from the initial crc, so each call
        /// gives the crc of every word gathered so far. The array length needs to be a multiple
        /// of 4, or Array.Copy throws on the last partial word.
        /// </summary>
        uint Crc_stm32_fast(byte[] byte_arr, string algoritem, string byte_order, ref int crc_offset, ref List<int> crc_calc)
        {
            int bytes_array_length = byte_arr.Length;


            int i = crc_offset;
            byte[] to_fill = new byte[4];

            while (i < bytes_array_length)
            {
                Array.Copy(byte_arr, i, to_fill, 0, 4);
                Array.Reverse(to_fill, 0, to_fill.Length);
                crc_calc.Add(BitConverter.ToInt32(to_fill, 0));
                crc_offset += 4;
                i += 4;
            }

            long tbl_idx;

            crc = crc_reset;
            for (int j = 0; j < crc_calc.Count; j++)
            {
                var word = (uint)crc_calc.ElementAt(j);
                var byteArray = BitConverter.GetBytes(word);
                Array.Reverse(byteArray, 0, byteArray.Length);
                for (int t = 0; t < byteArray.Length; t++)
                {
                    tbl_idx = (crc >> 24) ^ byteArray[t];
                    crc = ((crc << 8) & 0xffffffff) ^ (uint)(crc32_table[tbl_idx]);
                }
            }

            return crc;
        }

        /// <summary>
        /// Checksum is the byte sum mod 256 with its bits inverted. For example, bytes 01 02 sum to
        /// 03, giving 0xFC. message_id does not affect the result. An empty list sums to 0, giving
        /// 0xFF.
        /// </summary>
        public static int Encode(int message_id, List<byte> parameters)
        {
            int len = 0;
            if (parameters.Count > 0)
                len = parameters.Count;

            int crc = Compute_cs(parameters, len);

            crc ^= 0xff;


            return crc;
        }

        public static int Compute_cs(List<byte> parameters, int length, int seed = 0)
        {
            int checksum = seed;

            if (length > 1)
            {
                for (int i = 0; i < length; i++)
                {
                    checksum = (checksum + parameters[i]) % 256;
                }
            }
            else if (length == 1)
            {
                checksum = (checksum + parameters[0]) % 256;
            }
            return checksum;
        }
    }
}
