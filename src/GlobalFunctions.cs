/*
 * Converts between 16-bit values and two bytes, high byte first.
 */
namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// Byte order helpers of the link: high byte first.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public static class GlobalFunctions
    {
        public static byte[] Convert_short_value_to_byte_array(short value)
        {
            // The casts keep the low eight bits: 0x1234 gives {0x12, 0x34}, and -1 gives {0xFF,
            // 0xFF}.
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        public static ushort Convert_byte_array_to_ushort_value(byte[] bytes, int index)
        {
            // Reads bytes[index] and bytes[index + 1], so index + 1 must be in range; {0x12, 0x34}
            // at index 0 gives 0x1234.
            return (ushort)((bytes[index] << 8) | bytes[index + 1]);
        }
    }
}
