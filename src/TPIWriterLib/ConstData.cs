namespace TPIWriterLib
{
    /// <summary>
    /// データ先頭アドレス
    /// </summary>
    static class DataAdrs
    {
        /// <summary>
        /// Lock Bits
        /// </summary>
        public const int LockBits = 0x3F00;

        /// <summary>
        /// Configuration Bits
        /// </summary>
        public const int ConfigBits = 0x3F40;

        /// <summary>
        /// OSCCAL Bits
        /// </summary>
        public const int OscCalBits = 0x3F80;

        /// <summary>
        /// Device ID (Signature Bits)
        /// </summary>
        public const int DevIdBits = 0x3FC0;

        /// <summary>
        /// Flash Program Memory
        /// </summary>
        public const int FlashProgramMemory = 0x4000;
    }


    /// <summary>
    /// NVM CMD 
    /// </summary>
    static class NvmCmd
    {
        /// <summary>
        /// NO OPERATION
        /// </summary>
        public const byte NO_OPERATION = 0x00;

        /// <summary>
        /// CHIP ERASE
        /// </summary>
        public const byte CHIP_ERASE = 0x10;

        /// <summary>
        /// SECTION ERASE
        /// </summary>
        public const byte SECTION_ERASE = 0x14;

        /// <summary>
        /// WORD WRITE
        /// </summary>
        public const byte WORD_WRITE = 0x1D;
    }

    
    /// <summary>
    /// レジスタ名と番地
    /// </summary>
    static class RegAdrs
    {
        /// <summary>
        /// CSS命令用レジスタ
        /// </summary>
        public static class CSS
        {
            /// <summary>
            /// TPI Identification Register
            /// </summary>
            public const byte TPIIR = 0x0F;

            /// <summary>
            /// TPI PCR
            /// </summary>
            public const byte TPIPCR = 0x02;

            /// <summary>
            /// TPI Status Register
            /// </summary>
            public const byte TPISR = 0x00;
        }

        /// <summary>
        /// NVM
        /// </summary>
        public static class NVM
        {
            /// <summary>
            /// NVM Control and Status Register
            /// </summary>
            public const byte NVMCSR = 0x32;

            /// <summary>
            /// NVM Command Register
            /// </summary>
            public const byte NVMCMD = 0x33;
        }
    }
    

    /// <summary>
    /// レジスタのビット
    /// </summary>
    struct Rb
    {
        /// <summary>
        /// Bit 1, mask 0x02.
        /// </summary>
        public const byte NVMEN = (1 << 1);
        /// <summary>
        /// Bit 7, mask 0x80; the NVM is busy while this bit is set.
        /// </summary>
        public const byte NVMBSY = (1 << 7);
    }
}
