using System;

namespace TPIWriterLib
{
    /// <summary>
    /// フューズビット情報
    /// </summary>
    struct TFuseParam
    {
        /// <summary>
        /// Index 0 of the mask and default strings.
        /// </summary>
        public byte Lo;
        /// <summary>
        /// Index 1.
        /// </summary>
        public byte Hi;
        /// <summary>
        /// Index 2.
        /// </summary>
        public byte Ex;
    }


    /// <summary>
    /// AVRデバイス情報クラス
    /// </summary>
    class AvrInfo
    {
        #region Properties

        /// <summary>
        /// AVRデバイスのシグネチャバイトのバイト数
        /// </summary>
        public const int SIGNATURE_BYTE_SIZE = 3;

        /// <summary>
        /// シグネチャバイト配列ATMEL（シグネチャ情報配列内）
        /// </summary>
        private const int SB_ATMEL = 0;

        /// <summary>
        /// シグネチャバイト配列FLASH（シグネチャ情報配列内）
        /// </summary>
        private const int SB_FLASH = 1;

        /// <summary>
        /// シグネチャバイト配列DEVICE（シグネチャ情報配列内）
        /// </summary>
        private const int SB_DEVICE = 2;

        /// <summary>
        /// デフォルトシグネチャバイト配列
        /// </summary>
        private static readonly byte[] DefaultSigBytes = new byte[3] { 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// デフォルトフューズビットマスク配列
        /// </summary>
        private static readonly byte[] DefaultFuseMasks = new byte[3] { 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// デフォルトフューズビット初期値配列
        /// </summary>
        private static readonly byte[] DefaultFuseDefs = new byte[3] { 0xFF, 0xFF, 0xFF };


        /// <summary>
        /// デバイス名
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// シグネチャバイト
        /// </summary>
        public readonly byte[] SignatueBytes;

        /// <summary>
        /// フューズビットマスク
        /// </summary>
        public readonly byte[] FuseMasks;

        /// <summary>
        /// フューズビット初期値
        /// </summary>
        public readonly byte[] FuseDefs;

        /// <summary>
        /// ロックビットマスク
        /// </summary>
        public readonly byte LockMask;

        /// <summary>
        /// フラッシュサイズ（バイト）
        /// </summary>
        public readonly int FlashSizeByte;

        /// <summary>
        /// フラッシュページ数
        /// </summary>
        public readonly int FlashSizePage;

        /// <summary>
        /// フラッシュページあたりワード数
        /// </summary>
        public readonly int FlashWordPerPage;

        /// <summary>
        /// EEPROMサイズ（バイト）
        /// </summary>
        public readonly int EEPRomSizeByte;

        /// <summary>
        /// EEPROMページ数
        /// </summary>
        public readonly int EEPRomSizePage;

        /// <summary>
        /// EEPROMページあたりバイト数
        /// </summary>
        public readonly int EEPRomBytePerPage;

        /// <summary>
        /// OSCCALデフォルト値
        /// </summary>
        public readonly int OscCal;

        /// <summary>
        /// フューズビットマスク
        /// </summary>
        public readonly TFuseParam FuseMask;

        /// <summary>
        /// フューズビット初期値
        /// </summary>
        public readonly TFuseParam FuseDef;

        #endregion


        #region Constructor

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AvrInfo(string name,             // デバイス名
                        string strSigByte,      // シグネチャバイト（３バイト文字列）
                        int flashWordPerPage,   // ページあたりワード数
                        int flashSizePage,      // フラッシュページ数
                        int eepromBytePerPage,  // EEPROMページあたりバイト数
                        int eepromSizePage,     // EEPROMページ数
                        string strFuseMask,     // フューズビットマスク
                        string strFuseDef,      // フューズビット初期値
                        byte lockMask,          // ロックビットマスク
                        int osccal)             // OSCCALデフォルト
        {
            // デバイス名
            Name = "AT" + (string.IsNullOrEmpty(name) ? "xxxx" : name);

            // シグネチャバイト
            SignatueBytes = StrBytesToByteArray(strSigByte, AvrInfo.SIGNATURE_BYTE_SIZE, DefaultSigBytes);

            // フューズビットマスク
            FuseMasks = StrBytesToByteArray(strFuseMask, AvrInfo.SIGNATURE_BYTE_SIZE, DefaultFuseMasks);
            // The three fuse bytes reuse SIGNATURE_BYTE_SIZE as their count, so a fuse string
            // needs at least three hex bytes; with fewer it falls back to FF FF FF.
            FuseMask.Lo = FuseMasks[0];
            FuseMask.Hi = FuseMasks[1];
            FuseMask.Ex = FuseMasks[2];

            // フューズビット初期値
            FuseDefs = StrBytesToByteArray(strFuseDef, AvrInfo.SIGNATURE_BYTE_SIZE, DefaultFuseDefs);
            // Defaults follow the same three-byte rule and FF FF FF fallback as the masks.
            FuseDef.Lo = FuseDefs[0];
            FuseDef.Hi = FuseDefs[1];
            FuseDef.Ex = FuseDefs[2];

            // ロックビットマスク
            LockMask = lockMask;

            // フラッシュサイズ（バイト）
            FlashSizeByte = GetFlashSizeFromSigByte(SignatueBytes[SB_FLASH]);

            // フラッシュページ数
            FlashSizePage = flashSizePage;

            // フラッシュページあたりワード数
            FlashWordPerPage = flashWordPerPage;

            // EEPROMページ数
            EEPRomSizePage = eepromSizePage;

            // EEPROMページあたりバイト数
            EEPRomBytePerPage = eepromBytePerPage;

            // EEPROMサイズ（バイト）
            EEPRomSizeByte = EEPRomBytePerPage * EEPRomSizePage;

            // OSCCALデフォルト値
            OscCal = osccal;
        }


        /// <summary>
        /// 文字列の１６進数を数値配列に変換する
        /// </summary>
        /// <param name="strBytes">文字列で記述されたバイト集合</param>
        /// <param name="count">取得する個数</param>
        /// <returns>バイト配列</returns>
        private static byte[] StrBytesToByteArray(string strBytes, int count)
        {
            // With no default, unparsable input returns null, and callers that index the result
            // would then throw.
            return StrBytesToByteArray(strBytes, count, null);
        }


        /// <summary>
        /// 文字列の１６進数を数値配列に変換する
        /// </summary>
        /// <param name="strBytes">文字列で記述されたバイト集合</param>
        /// <param name="count">取得する個数</param>
        /// <param name="defaultArray">文字列が解釈できなかったときに返すデフォルト値</param>
        /// <returns>バイト配列</returns>
        private static byte[] StrBytesToByteArray(string strBytes, int count, byte[] defaultArray)
        {
            // The default array is returned as the same shared static instance, not a copy;
            // callers must not write to it.
            byte[] retBytes = defaultArray;

            // A null string, too few tokens or a non-hex token all throw and land in the catch, so
            // the result is either fully parsed or the default.
            try
            {
                // 数値文字列の配列化
                string[] str = strBytes.Split((char[])null, count, StringSplitOptions.RemoveEmptyEntries);  // Splitメソッドに渡す区切り記号配列は省略可

                // Splitting into at most count pieces leaves any extra text in the last token,
                // which then fails to parse; for example "1E 90 03 00" falls back to the default.
                retBytes = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    // Each token is hex without a "0x" prefix, and a value above FF overflows and
                    // falls back to the default.
                    retBytes[i] = byte.Parse(str[i], System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch
            {
                // 解釈できないのでデフォルト値を返す
                retBytes = defaultArray;
            }
            return retBytes;
        }

        /// <summary>
        /// シグネチャバイトの値からフラッシュメモリサイズを計算する
        /// </summary>
        /// <param name="sigByteFlash">シグネチャバイトのフラッシュサイズを示す値</param>
        /// <returns>フラッシュメモリサイズ（バイト）</returns>
        private static int GetFlashSizeFromSigByte(byte sigByteFlash)
        {
            // 2 ^ x * 1024
            // The second signature byte encodes size as 2^(b - 0x90) KB: 0x90 gives 1024 bytes and
            // 0x8F gives 512. The default FF gives 2^111 KB, which exceeds int, and the cast
            // result is unspecified.
            return (int)(Math.Pow(2, (sigByteFlash - 0x90)) * 1024);
        }
        #endregion
    }
}
