/*
 * Process-wide error state for the hex conversion: Set records a message and the offending line
 * and raises IsError; Reset clears all three.
 */
namespace IntelHexFormat
{
    internal struct HFErrorReport
    {
        public static bool   IsError;
        public static string Mes;
        public static string Line;

        public static void Set(string mes, string line)
        {
            IsError = true;
            Mes = mes;
            Line = line;
        }
        public static void Reset()
        {
            IsError = false;
            Mes = null;
            Line = null;
        }
    }
}
