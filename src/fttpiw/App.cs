/*
 * Holds the program's settings as static fields with their defaults. Program's option parsing
 * overwrites them, first from the ini file and then from the command line, and the later FT232
 * setup and programming steps read them.
 */
using System;
using System.Collections.Specialized;

namespace fttpiw
{
    struct App
    {
        public static UInt32 devidx = 0;

        public const byte FT_LATENCYTIMER_DEFAULT = 16;
        public static byte ftLatencyTimer = FT_LATENCYTIMER_DEFAULT;
        public static int ftAddReadAvailableWait = 4;

        public const byte TPI_GUARDTIME_MAX = 128;
        public static byte tpiGuardTime = 2;

        public static int[] pinAssign = null;

        public static String[] flashFiles = null;
        public static StringCollection options = new StringCollection();

        public static byte fuseLo = 0xFF;
        public static byte lockBits = 0xFF;

        public static int hfFlashDataCount = 16;

        public static EPause exitPause = EPause.Usually;

        public static bool isGui = false;

        public static string avrName = null;
    }
}
