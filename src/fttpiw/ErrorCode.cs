/*
 * Defines the process exit codes and a static error record. A helper that fails calls setMes or
 * sets isError directly, and its caller checks isError and then ends the process with the stored
 * message and code.
 */
namespace fttpiw
{
    /// <summary>
    /// アプリケーションの戻り値を定義する列挙型
    /// </summary>
    enum ErrorCode
    {
        NormalTermination = 0,    //正常終了
        FtdiAPIError = 10,
        OptionError = 11,
        FileReadError = 12,
        HexFileError = 13,
        FT232_OpenError = 14,
        FT232_InitializeError = 15,
        UnknownDevice = 16,
        FT232_WriteError = 17,
        FT232_ReadError = 18,

        AnyReason = 99
    }

    static class ErrorObj
    {
        public static string mes;
        public static ErrorCode code;
        public static bool isError;

        public static void setMes(string ames, ErrorCode acode)
        {
            mes = ames;
            code = acode;
            isError = true;
        }
    }
}
