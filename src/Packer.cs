namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// The firmware images of an upgrade.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public class Packer
    {
        /// <summary>
        /// One firmware image: its target, size, crc and version, and where it lies in the
        /// file data (start_addr), in the flash buffer (fbuff_offset) and in the target
        /// (target_offset). STM32 1 checks the crc the STM32 way.
        /// </summary>
        public class Fw_file
        {
            public GlobalVariables.PackerFile.PackerTargetType target;
            public int size;
            public uint crc;
            public int major;
            public int minor;
            public int patch;
            public int fbuff_offset;
            public int target_offset;
            public int start_addr;
            public int STM32;
        }
    }
}
