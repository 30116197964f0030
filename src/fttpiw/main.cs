/*
 * Defines two command word constants and three pause mode values.
 */
using TPIWriterLib;


namespace fttpiw
{    
    struct AvrCmd
    {
        public const string GO = "go";
        public const string STOP = "stop";
    }

    enum EPause
    {
        Usually = 0,
        ErrorOccur,
        NotPause,
    }
}
