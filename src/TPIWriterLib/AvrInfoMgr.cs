/*
 * Keeps a built-in table of four AvrInfo device records and finds a record either by device name
 * or by the three signature bytes read from a chip. Each lookup has a one-argument overload that
 * searches the built-in table and a two-argument overload that searches any array, such as one
 * built by MakeAvrInfoList from a CSV file. Lookups return null rather than throwing when the
 * input is empty, the table is empty or nothing matches, and the first matching record wins.
 * GetSupportedAvrList reads the same built-in table to report its names.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;

namespace TPIWriterLib
{
    /// <summary>
    /// AVRデバイス情報ユーティリティクラス
    /// </summary>
    static class AvrInfoMgr
    {
        #region Properties

        /// <summary>
        /// デバイス情報配列
        /// </summary>
        private static readonly AvrInfo[] AvrInfoList = new AvrInfo[]
        {
            // tiny10
            new AvrInfo("tiny10",   // デバイス名
                        "1E 90 03", // シグネチャバイト（３バイト）
                        8,          // ページあたりワード数
                        64,         // フラッシュページ数
                        0,          // EEPROMページあたりバイト数  tiny10にEEPROMなし
                        0,          // EEPROMページ数              tiny10にEEPROMなし
                        "07 00 00", // フューズビットマスク
                        "FF FF FF", // フューズビット初期値
                        0x03,       // ロックビットマスク
                        1),         // OSCCALデフォルト
            // tiny9
            new AvrInfo("tiny9",    // デバイス名
                        "1E 90 08", // シグネチャバイト（３バイト）
                        8,          // ページあたりワード数
                        64,         // フラッシュページ数
                        0,          // EEPROMページあたりバイト数  tiny9にEEPROMなし
                        0,          // EEPROMページ数              tiny9にEEPROMなし
                        "07 00 00", // フューズビットマスク
                        "FF FF FF", // フューズビット初期値
                        0x03,       // ロックビットマスク
                        1),         // OSCCALデフォルト
            // tiny5
            new AvrInfo("tiny5",    // デバイス名
                        "1E 8F 09", // シグネチャバイト（３バイト）
                        8,          // ページあたりワード数
                        32,         // フラッシュページ数
                        0,          // EEPROMページあたりバイト数  tiny5にEEPROMなし
                        0,          // EEPROMページ数              tiny5にEEPROMなし
                        "07 00 00", // フューズビットマスク
                        "FF FF FF", // フューズビット初期値
                        0x03,       // ロックビットマスク
                        1),         // OSCCALデフォルト
            // tiny4
            new AvrInfo("tiny4",    // デバイス名
                        "1E 8F 0A", // シグネチャバイト（３バイト）
                        8,          // ページあたりワード数
                        32,         // フラッシュページ数
                        0,          // EEPROMページあたりバイト数  tiny4にEEPROMなし
                        0,          // EEPROMページ数              tiny4にEEPROMなし
                        "07 00 00", // フューズビットマスク
                        "FF FF FF", // フューズビット初期値
                        0x03,       // ロックビットマスク
                        1),         // OSCCALデフォルト
        };

        /// <summary>
        /// 本ツール用フューズビット説明文
        /// </summary>
        public static readonly string[] FUSETXT = 
        {
            "Device: ATtiny10",
            "Device: ATtiny9",
            "Device: ATtiny5",
            "Device: ATtiny4",
            "Mode: TPI",
            "Low: -----210",
            "          ||+-- RSTDISBL (1:RESET使用, 0:RESET無効(PB3))",
            "          |+-- WDTON (WDT 0:常時ON, 1:通常)",
            "          +-- CKOUT (0:CLKOにシステムクロックを出力)",
        };

        #endregion


        #region Functions

        /// <summary>
        /// 引数で指定したデバイス情報を取得する
        /// </summary>
        /// <param name="devName">デバイス名</param>
        /// <returns>AVRデバイス情報（デバイスが見つからなければnullを返す）</returns>
        public static AvrInfo GetDeviceInfo(string devName)
        {
            // Searches only the built-in table; a table loaded from CSV must be passed to the
            // two-argument overload instead.
            return GetDeviceInfo(devName, AvrInfoList);
        }


        /// <summary>
        /// 引数で指定したデバイス情報を取得する
        /// </summary>
        /// <param name="devName">デバイス名</param>
        /// <param name="avrInfoList">AVRデバイス情報の配列</param>
        /// <returns>AVRデバイス情報（デバイスが見つからなければnullを返す）</returns>
        public static AvrInfo GetDeviceInfo(string devName, AvrInfo[] avrInfoList)
        {
            // A null or empty name matches nothing, so null is returned before the "AT" prefix is
            // added.
            if (string.IsNullOrEmpty(devName))
            {
                return null;
            }

            // 配列判定
            if ((avrInfoList == null) || (avrInfoList.Length == 0))
            {
                // A null or empty table is treated the same as a search with no match.
                return null;
            }

            // 先頭に "AT" をつける
            devName = "AT" + devName;

            // 配列を回す
            for (int i = 0; i < avrInfoList.Length; i++)
            {
                // Names are compared with exact, case-sensitive equality against Name, which the
                // AvrInfo constructor builds as "AT" plus the given name; for example "tiny9"
                // becomes "ATtiny9" and matches the second entry, while "ATtiny9" becomes
                // "ATATtiny9" and matches nothing.
                if (devName == avrInfoList[i].Name)
                {
                    // 一致したデバイスを返す
                    return avrInfoList[i];
                }
            }

            // 見つからなかった
            return null;
        }

        
        /// <summary>
        /// シグネチャバイトでデバイス情報を取得する
        /// </summary>
        /// <param name="sigBytes">取得したシグネチャバイトの配列</param>
        /// <returns>AVRデバイス情報（デバイスが見つからなければnullを返す）</returns>
        public static AvrInfo GetDeviceInfo(byte[] sigBytes)
        {
            // Uses the built-in table, so devices loaded only from CSV are found only through the
            // two-argument overload.
            return GetDeviceInfo(sigBytes, AvrInfoList);
        }

        /// <summary>
        /// シグネチャバイトでデバイス情報を取得する
        /// </summary>
        /// <param name="sigBytes">取得したシグネチャバイトの配列</param>
        /// <param name="avrInfoList">AVRデバイス情報の配列</param>
        /// <returns>AVRデバイス情報（デバイスが見つからなければnullを返す）</returns>
        public static AvrInfo GetDeviceInfo(byte[] sigBytes, AvrInfo[] avrInfoList)
        {
            // バイト数判定
            if ((sigBytes == null) || (sigBytes.Length != AvrInfo.SIGNATURE_BYTE_SIZE))
            {
                // The signature must be exactly three bytes; a shorter or longer array returns
                // null instead of comparing only part of it.
                return null;
            }

            // 配列判定
            if ((avrInfoList == null) || (avrInfoList.Length == 0))
            {
                return null;
            }

            // 配列を回す
            foreach (AvrInfo info in avrInfoList)
            {
                // Each record starts as a match and is ruled out by its first differing byte.
                bool isMatch = true;
                // The loop condition stops as soon as a byte differs, so at most three comparisons
                // are made per record.
                for (int i = 0; (isMatch && (i < AvrInfo.SIGNATURE_BYTE_SIZE)); i++)
                {
                    // For example, a chip reporting 1E 8F 0A fails tiny10 and tiny9 at the second
                    // byte, fails tiny5 at the third byte and matches tiny4.
                    isMatch = (isMatch && (info.SignatueBytes[i] == sigBytes[i]));
                }
                if (isMatch)
                {
                    // Records are tried in array order, so if two entries share a signature the
                    // earlier one is returned.
                    return info;
                }
            }

            // 見つからなかった
            return null;
        }


        /// <summary>
        /// CSVファイルからデバイス情報配列を生成する
        /// </summary>
        /// <param name="filepath">CSVファイルパス</param>
        /// <returns>AVRデバイス情報の配列（読み込めなければnullを返す）</returns>
        public static AvrInfo[] MakeAvrInfoList(string filepath)
        {
            // ファイルが存在するか
            if (string.IsNullOrEmpty(filepath) || (!File.Exists(filepath)))
            {
                // A missing path returns null without reading, the same result as a file that
                // fails to parse.
                return null;
            }

            // デフォルトエンコード
            Encoding enc = Encoding.GetEncoding("shift_jis");

            // CSV分割文字
            char[] splitChars = { ',' };

            // クォート文字
            char[] quotChars = { '"' };

            // 値
            string devicename;
            // Each non-comment row must hold ten values in this order, separated by commas: name,
            // signature string, flash words per page, flash page count, EEPROM bytes per page,
            // EEPROM page count, fuse mask string, fuse default string, lock mask and OSCCAL. The
            // four counts and OSCCAL are parsed as decimal, while the lock mask has "0x" removed
            // and is parsed as hex, so "0x03" gives 3.
            string strSigByte;
            int flashWordPerPage;
            int flashSizePage;
            int eepromBytePerPage;
            int eepromSizePage;
            string strFuseMask;
            string strFuseDef;
            byte lockMask;
            int osccal;

            // インスタンス一覧
            AvrInfo[] infos = null;
            // Sized to the total line count, an upper bound because skipped blank and comment
            // lines produce no record; count tracks how many slots are filled.
            AvrInfo[] tmpInfoList;
            int count = 0;
            // Column cursor into the current row's fields, reset to zero for every row.
            int inPos = 0;
            // Any malformed row, such as a missing column or a non-numeric count, throws inside
            // this block and makes the whole load return null rather than skipping that row.
            // Because empty entries are removed when splitting, an empty field shifts later
            // columns left, and columns after the tenth are ignored. Signature and fuse strings
            // are not checked here; the AvrInfo constructor falls back to its FF defaults when
            // they cannot be parsed as hex.
            try
            {
                // 全行読み込み
                string[] lines = File.ReadAllLines(filepath, enc);

                // 必要な数だけ確保
                tmpInfoList = new AvrInfo[lines.Length];

                // CSVのフィールド一覧
                string[] fileds;

                // 行を回す
                foreach (string line in lines)
                {
                    // 行頭のスペース等削除
                    string tLine = line.Trim();

                    // 文字列が無いか、コメントあり
                    if ((tLine.Length == 0) || (tLine.StartsWith("//")))
                    {
                        // 次へ
                        continue;
                    }

                    // カンマ区切りで分割
                    fileds = tLine.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);

                    // 列位置を先頭に戻す
                    inPos = 0;

                    // デバイス名
                    devicename = fileds[inPos++].Trim().Trim(quotChars);

                    // シグネチャバイト
                    strSigByte = fileds[inPos++].Trim().Trim(quotChars);

                    // ページあたりワード数
                    flashWordPerPage = int.Parse(fileds[inPos++], NumberStyles.Integer);

                    // フラッシュページ数
                    flashSizePage = int.Parse(fileds[inPos++], NumberStyles.Integer);

                    // EEPROMページあたりバイト数
                    eepromBytePerPage = int.Parse(fileds[inPos++], NumberStyles.Integer);

                    // EEPROMページ数
                    eepromSizePage = int.Parse(fileds[inPos++], NumberStyles.Integer);

                    // Fuse Mask
                    strFuseMask = fileds[inPos++].Trim().Trim(quotChars);

                    // Fuse Def
                    strFuseDef = fileds[inPos++].Trim().Trim(quotChars);

                    // Lock
                    lockMask = byte.Parse(fileds[inPos++].Replace("0x", ""), NumberStyles.HexNumber);

                    // osccal
                    osccal = int.Parse(fileds[inPos++], NumberStyles.Integer);

                    // AVR機種情報に変換
                    tmpInfoList[count++] = new AvrInfo(devicename, strSigByte, flashWordPerPage, flashSizePage, eepromBytePerPage,
                                                        eepromSizePage, strFuseMask, strFuseDef, lockMask, osccal);
                }

                // 必要な数だけ確保
                infos = new AvrInfo[count];
                // Copies only the filled records, so a file of 12 lines of which 3 are comments
                // yields an array of 9; a file holding only comments or blank lines yields an
                // empty array, not null.
                Array.Copy(tmpInfoList, infos, infos.Length);
            }
            catch
            {
                // Records already parsed are discarded, so a partly valid file gives no devices at
                // all.
                infos = null;
            }

            return infos;
        }

    
        /// <summary>
        /// 本ツールが対応しているAVRリストを返す
        /// </summary>
        /// <returns>AVR名文字列の配列</returns>
        public static string[] GetSupportedAvrList()
        {
            // The names carry the "AT" prefix added by AvrInfo, for example "ATtiny10", and keep
            // the table order.
            string[] retStr = new string[AvrInfoList.Length];
            for (int i = 0; i < AvrInfoList.Length; i++)
            {
                retStr[i] = AvrInfoList[i].Name;
            }
            return retStr;
        }

        #endregion
    }
}
