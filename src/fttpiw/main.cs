using TPIWriterLib;


namespace fttpiw
{    
    /// <summary>
    /// The values are process exit codes; the FT232 group starts at 21 and the later members follow
    /// from it, so inserting a member shifts the codes after it.
    /// </summary>
    enum ErrorCode 
    {
        NormalTermination = 0,
        FileReadError,
        HexFileError,
        OptionError,
        UnknownDevice,
        FT232_OpenError = 21,
        FT232_InitializeError,
        FT232_ReadError,
        FT232_WriteError,
        AnyReason = 255,
    }

    struct AvrCmd
    {
        /// <summary>
        /// Compared as strings, so case must match exactly.
        /// </summary>
        public const string GO = "go";
        public const string STOP = "stop";
    }

    enum EPause
    {
        /// <summary>
        /// NotPause is 2 and the members are numbered in declaration order, so reordering them
        /// changes stored or compared values.
        /// </summary>
        Usually = 0,
        ErrorOccur,
        NotPause,
    }
}
