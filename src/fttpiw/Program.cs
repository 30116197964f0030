/*
 * Command-line programmer that drives an AVR over TPI through an FT232 in bit-bang mode. Main
 * collects hex file paths and merges options, first from fttpiw.ini and then from the command
 * line, into App and App.options. It then opens and configures the FT232, enters programming mode
 * with retries, identifies the device by signature or by -t name, and runs the write, fuse and
 * read actions in that order. Every exit, normal or not, goes through AppClose or AvrExec, which
 * both call Environment.Exit, so code after such a call never runs. Helpers report failures
 * through ErrorObj rather than by throwing.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using FTD2XX_NET;
using TPIWriterLib;

namespace fttpiw
{
    class Program
    {
        private const string APP_VER = "v1.02";

        /// <summary>
        /// Taken from the working directory at startup, not from the executable's folder, so
        /// fttpiw.ini is looked up wherever the program is launched from.
        /// </summary>
        private static readonly string SYSTEM_DIR = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
        private static readonly string INI_FILE_PATH = SYSTEM_DIR + @"fttpiw.ini";

        /// <summary>
        /// Shared with AppClose and AvrExec; AppClose tests it for null and IsOpen before it
        /// releases the port.
        /// </summary>
        private static FTDI ftdev = null;
        private static AvrInfo avrdev = null;
        private static TPIWriter tpiWriter = null;

        static void Main(string[] args)
        {
            // The handler only prints a message; the runtime still terminates the process
            // afterwards, and AppClose is not called on this path.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Application_UnhandledException);

            if (args.Length == 0) // 引数なし
            {
                ShowHelp();
                // AppClose ends the process, so an empty command line shows the help and exits
                // with code 0.
                AppClose(null, ErrorCode.NormalTermination);
            }

            // This test runs on the raw, case-sensitive arguments before any other parsing, so
            // even an early error exit skips the key-press pause in GUI mode.
            App.isGui = ContainsGuiOption(args);

            // 書き込むHexファイルのパスを取得
            App.flashFiles = GetHexFilePath(args, ".hex");
            // A listed .hex file that does not exist ends the run here with FileReadError; having
            // no .hex argument at all is not an error.
            if (ErrorObj.isError) AppClose();

            // iniファイルから[option]を取得
            string[] iniOpts = GetInifileOption(INI_FILE_PATH);
            // コマンドラインから[option]を取得
            string[] cmdOpts = GetCommandLineOption(args);

            // [option]のセット
            SetOptionParam(iniOpts);
            // Ini options are applied first and command-line options second. Scalar values from
            // the command line therefore overwrite ini values, and -v or -v- on the command line
            // replaces the ini choice, but a flag such as -e set in the ini cannot be cleared.
            if (ErrorObj.isError) AppClose();

            SetOptionParam(cmdOpts);
            if (ErrorObj.isError) AppClose();

            GC.Collect();

            // With neither a stored action flag nor a hex file there is nothing to do, so help is
            // shown and the run ends with OptionError; for example, a command line holding only
            // -dev1 ends here.
            if ((App.options.Count == 0)&&(ArrayIsNullOrEmpty(App.flashFiles)))
            {
                ShowHelp();
                AppClose(null, ErrorCode.OptionError);
            }

            ftdev = new FTDI();

            int i = 0;
            // Makes up to ten open attempts, one second apart; the ready line is printed once,
            // after the first failed attempt.
            for (i = 0; i < 10; i++)
            {
                if (ftdev.OpenByIndex(App.devidx) == FTDI.FT_STATUS.FT_OK)
                    break;

                if (i == 0)
                    Console.WriteLine("FT232 ready...");

                System.Threading.Thread.Sleep(1000);
            }

            // IsOpen decides rather than the last status, so one successful attempt in the loop is
            // enough.
            if (!ftdev.IsOpen)
            {
                AppClose("FT232 open error.", ErrorCode.FT232_OpenError);
            }

            // pinAssign is null unless -pa was given; the same array later goes to the TPIWriter
            // constructor.
            byte mask = GetPortMask(App.pinAssign);
            // In FTDI's SetBitMode, mode 0x04 is synchronous bit-bang and the set bits of the mask
            // become outputs. The chain stops at the first failing call and exits with
            // FT232_InitializeError.
            if ((ftdev.ResetDevice() != FTDI.FT_STATUS.FT_OK)
                || (ftdev.ResetPort() != FTDI.FT_STATUS.FT_OK)
                || (ftdev.SetBitMode(mask, 0x04) != FTDI.FT_STATUS.FT_OK)
                || (ftdev.SetTimeouts(500, 500) != FTDI.FT_STATUS.FT_OK))
            {
                AppClose("FT232 initialize error.", ErrorCode.FT232_InitializeError);
            }

            Console.WriteLine("FT232 open");

            // TPIWriter
            tpiWriter = new TPIWriter(ftdev, App.ftLatencyTimer, App.ftAddReadAvailableWait, App.pinAssign);
            GC.Collect();

            // GO and STOP exit inside AvrExec before programming mode is entered; if both are
            // given, GO runs and the STOP check is never reached.
            if (App.options.Contains(AvrCmd.GO)) { AvrExec(true); } // -- exit -- //
            if (App.options.Contains(AvrCmd.STOP)) { AvrExec(false); } // -- exit -- //

            bool isPGEnable = false;

            // AVRのProgram Mode の開始処理 ＋ コマンド受付テスト
            // 不安定なため再試行
            for (i = 0; (i < 10) && (!isPGEnable); i++)
            {
                // Each attempt repeats the power-up sequence before ProgrammingEnable, and a
                // failed attempt waits 100 ms; after ten failures the run ends with AnyReason.
                tpiWriter.PowerUpSequence();
                isPGEnable = tpiWriter.ProgrammingEnable();

                if (!isPGEnable)
                    System.Threading.Thread.Sleep(100);
            }

            if (!isPGEnable)
            {
                AppClose("Communication error. Please retry.", ErrorCode.AnyReason); // -- exit -- //
            }

            // The guard time from -gt (default 2, at most TPI_GUARDTIME_MAX) is sent only after
            // the target has answered in programming mode.
            tpiWriter.SetGuardTime(App.tpiGuardTime);
            // AVRProgram Mode Enabled

            // avrの型式を認識
            // 正常に認識できない場合は終了

            // デバイス情報を受け取る
            // 最初にSignatureByteを取得してデバイス種類を認識する
            byte[] sigBytes = tpiWriter.ReadSignatureByte();

            avrdev = null;
            if (avrdev == null)
            {
                // A -t name takes precedence over the signature bytes; option parsing has already
                // lowercased the name before this lookup.
                if (App.avrName != null)
                {
                    avrdev = AvrInfoMgr.GetDeviceInfo(App.avrName);
                }
                else
                {
                    avrdev = AvrInfoMgr.GetDeviceInfo(sigBytes);
                }
            }

            if (avrdev == null) // 不明な機種(未対応)
            {
                AppClose(String.Format("Unsupported AVR. Signature byte = {0:X2} {1:X2} {2:X2}",
                    sigBytes[0], sigBytes[1], sigBytes[2]), ErrorCode.UnknownDevice);
            }

            GC.Collect();

            tpiWriter.SetTargetAvrInfo(avrdev);
            // 未認識avrでも名前指定であればここからエラーにはならないが8bitチェックに引っかかりやすい

            Console.WriteLine("Target device = " + avrdev.Name);
            if (App.avrName != null) // 名称が違っていても知らせておく
            {
                Console.WriteLine("Signature byte = {0:X2} {1:X2} {2:X2}", sigBytes[0], sigBytes[1], sigBytes[2]);
            }

            // Lock ビットが設定されていれば報告
            byte lockByte = tpiWriter.ReadLockBits();
            // The device counts as locked when any bit inside LockMask reads 0; for example, mask
            // 0x03 and a read of 0xFE give 0x02, which differs from 0x03, and the bits print as
            // ------10.
            if ((lockByte & avrdev.LockMask) != avrdev.LockMask)
            {
                Console.WriteLine("Locked device : Lock bits = " + ByteToStrBits(lockByte, avrdev.LockMask));
            }
            
            Console.WriteLine();

            GC.Collect(); // 使わないが一時オブジェクトが多いので念のため


            // 書き込み操作
            MemoryWriteAction();

            // ヒューズビットの操作
            FuseWriteAction();

            // データの読み出し操作
            ReadAction();

            // Reached only when no action exited earlier. Because the actions run write, fuse,
            // read in that order, -rp after a write reads the flash just programmed.
            AppClose(null, ErrorCode.NormalTermination); // -- exit -- //
        }

        // 非管理 exception
        static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine("予期しないエラーが発生しました。FTTPIWを終了します。");
        }

        #region Application Close

        /// <summary>
        /// Exact, case-sensitive match of -gui anywhere in the arguments; the loop stops at the
        /// first hit.
        /// </summary>
        private static bool ContainsGuiOption(string[] args)
        {
            bool result = false;

            for (int i = 0; (i < args.Length) && (!result); i++)
            {
                result = (args[i] == "-gui");
            }

            return result;
        }
        
        /// <summary>
        /// Ends the process with the message and code stored in ErrorObj, or with AnyReason and no
        /// message if nothing was recorded.
        /// </summary>
        private static void AppClose()
        {
            if (ErrorObj.isError)
            {
                AppClose(ErrorObj.mes, ErrorObj.code);
            }
            else
            {
                AppClose(null, ErrorCode.AnyReason);
            }
        }
        // (arg) message, return code
        private static void AppClose(string mes, ErrorCode code)
        {
            // This overload never returns: every path ends in Environment.Exit, with the code as
            // the process exit status.
            if (mes != null)
            {
                Console.WriteLine(mes + Environment.NewLine);
            }

            if ((ftdev != null)&&(ftdev.IsOpen))
            {
                // The writer does not exist yet when the FT232 initialization fails.
                if (tpiWriter != null)
                {
                    tpiWriter.ProgrammingDisable();
                    tpiWriter.SetPortBits(0);
                    tpiWriter.BufferClear();
                }

                // After the target steps, SetBitMode leaves only TPIWriter's reset bit as an
                // output, and then the device is closed.
                byte resetBit = TPIWriter.GetBitBangResetBit();

                ftdev.SetBitMode(resetBit, 0x04);
                
                ftdev.Close();

                Console.WriteLine("FT232 close");
            }

            // Usually pauses on every exit, ErrorOccur pauses only for a nonzero code, and
            // NotPause never pauses; GUI mode suppresses the pause in all cases.
            if ( (App.exitPause == EPause.Usually)
                || ((App.exitPause == EPause.ErrorOccur)&&(code != ErrorCode.NormalTermination)) )
            {
                if (!App.isGui)
                {
                    Console.WriteLine("Press any key.");
                    Console.ReadKey();
                }
            }

            Environment.Exit( (int)code );
        }

        /// <summary>
        /// Handles the GO and STOP commands and then exits with code 0 directly, without AppClose's
        /// pause. GO writes 0 through SetPortBits and then makes every pin an input. STOP first
        /// makes only the reset bit an output and then writes 0 through SetPortBits.
        /// </summary>
        public static void AvrExec(bool isGo)
        {
            tpiWriter.BufferClear();
            
            if (isGo)
            {
                tpiWriter.SetPortBits(0);
                ftdev.SetBitMode(0, 0x04);
            }
            else
            {
                byte resetBit = TPIWriter.GetBitBangResetBit();

                ftdev.SetBitMode(resetBit, 0x04);
                tpiWriter.SetPortBits(0);
            }

            if ((ftdev != null) && (ftdev.IsOpen))
            {
                ftdev.Close();
                Console.WriteLine("FT232 close");
            }

            Environment.Exit((int)ErrorCode.NormalTermination);
        }

        #endregion

        #region '       Help

        /// <summary>
        /// The last block lists the device names returned by AvrInfoMgr.GetSupportedAvrList,
        /// separated by spaces.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine("FTTPIW : FT232-AVR TPI Writer {0:s} (C)sampledev/2012~  http://sampledev.example", APP_VER);
            Console.WriteLine("[Usage]"
                            + Environment.NewLine
                            + ">fttpiw.exe hexfile.hex -opt1 -opt2 ..."
                            + Environment.NewLine
                            + "[Options]"
                            + Environment.NewLine

                            + "-rp -rf : Read Program code, Read Fuse info"
                            + Environment.NewLine

                            + "-r  : Read device info (signature byte, etc)"
                            + Environment.NewLine


                            + "-v  : Velify (not write)"
                            + Environment.NewLine
                            + "-v- : Velify skip"
                            + Environment.NewLine

                            + "-e  : Chip erase"
                            + Environment.NewLine

                            + "-fl<b>  : Write fuse byte : ex. -fl00000110"
                            + Environment.NewLine

                            + "-l<b>   : Write lock bits ('l' = 'L')"
                            + Environment.NewLine

                            + "-dev<n> : FT232R device index : default = 0"
                            + Environment.NewLine

                            + "-ftl<n> : FT232R latency timer : default = 16"
                            + Environment.NewLine

                            + "-w -w1 -w2 : Exit pause : Usually(default), Error occur, Not pause"
                            + Environment.NewLine

                            + "  <b> = 8bit 0/1 : ex. 00101100"
                            + Environment.NewLine

                            + "  <n> = 0,1,2,.."
                            );
            Console.WriteLine("[Support AVR]" + Environment.NewLine
                            + string.Join(" ", AvrInfoMgr.GetSupportedAvrList())
            );

            Console.WriteLine();
        }

        #endregion


        #region  ''    引数の分析　関数

        /// <summary>
        /// Null and zero-length arrays count alike here, which matches ScToArray returning null
        /// instead of an empty array.
        /// </summary>
        private static bool ArrayIsNullOrEmpty(Array ary)
        {
            return ((ary == null) || (ary.Length == 0));
        }

        private static String[] ScToArray(StringCollection sc)
        {
            String[] str = null;

            if ((sc != null) && (0 < sc.Count))
            {
                str = new String[sc.Count];
                sc.CopyTo(str, 0);
            }

            return str;
        }

        /// <summary>
        /// StringCollection.Contains compares case-sensitively, so options compare equal only
        /// because they were lowercased earlier.
        /// </summary>
        private static bool SafeScAdd(StringCollection sc, String str)
        {
            // 追加。重複している場合は false
            if ((sc == null) || (sc.Contains(str)))
            {
                return false;
            }

            sc.Add(str);
            return true;
        }

        // 戻り値=Nullでエラー
        // (args, extension) 指定拡張子だけ返す。
        private static String[] GetHexFilePath(String[] args, String ext)
        {
            // A null argument array or an empty extension yields null without recording an error.
            if (ArrayIsNullOrEmpty(args) || String.IsNullOrEmpty(ext))
            {
                return null;
            }

            ext = ext.ToLower();
            if (!ext.StartsWith(".")) ext = "." + ext;

            StringCollection filepaths = new StringCollection();

            foreach (String s in args)
            {
                // Only arguments that don't start with '-' and end in the extension, compared in
                // lowercase, are taken, and duplicates are dropped; for example, a.HEX and -x.hex
                // give just a.HEX.
                if ((!s.StartsWith("-")) && (s.ToLower().EndsWith(ext)))
                {
                    SafeScAdd(filepaths, s);
                }
            }


            // 存在チェック
            foreach (String s in filepaths)
            {
                // Existence is checked after collection; the first missing file records
                // FileReadError and the whole list is discarded.
                if (!File.Exists(s))
                {
                    ErrorObj.setMes("File not found. " + s, ErrorCode.FileReadError);
                    return null;
                }
            }

            return ScToArray(filepaths);
        }

        /// <summary>
        /// A missing ini file is not an error and yields null; a file that exists but cannot be
        /// read records FileReadError.
        /// </summary>
        private static String[] GetInifileOption(string filepath)
        {
            if ((String.IsNullOrEmpty(filepath)) || (!File.Exists(filepath)))
            {
                return null;
            }

            // 行を' 'で区切って合体
            // '//'は行指定のコメント

            string[] readLine = null;
            try
            {
                readLine = File.ReadAllLines(filepath);
            }
            catch
            {
                ErrorObj.setMes("File read error. " + filepath, ErrorCode.FileReadError);
                return null;
            }

            // Only whole lines beginning with // count as comments; a // later in a line is kept
            // as text.
            for (int i = 0; i < readLine.Length; i++)
            {
                readLine[i] = readLine[i].Trim();
                if ((readLine[i].Length == 0) || (readLine[i].StartsWith("//")))
                {
                    readLine[i] = "";
                }
            }

            // Joining with spaces, lowercasing the whole file and splitting on whitespace lets one
            // line hold several options; for example, the lines "-e -v" and "// x" give {"-e",
            // "-v"}. Any -t device name in the ini is lowercased as well.
            String ln = String.Join(" ", readLine).ToLower();
            readLine = ln.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            if (readLine.Length == 0)
            {
                return null;
            }

            StringCollection ctOption = new StringCollection();

            foreach (String s in readLine)
            {
                SafeScAdd(ctOption, s);
            }


            return ScToArray(ctOption);
        }

        /// <summary>
        /// Lowercases every argument and keeps those starting with '-' plus the bare GO and STOP
        /// words, dropping duplicates; hex paths fall out here because they don't start with '-'.
        /// </summary>
        private static String[] GetCommandLineOption(String[] args)
        {
            if (ArrayIsNullOrEmpty(args)) { return null; }

            StringCollection cmdOptions = new StringCollection();
            String ss = null;

            foreach (String s in args)
            {
                ss = s.ToLower();
                if ( (ss.StartsWith("-")) || (ss == AvrCmd.GO) || (ss == AvrCmd.STOP) )
                {
                    SafeScAdd(cmdOptions, ss);
                }
            }


            return ScToArray(cmdOptions);
        }

        /// <summary>
        /// Applies the options in three passes over the same list. The first pass handles the
        /// bit-value flags and the verify mode, the second the read and pause options, and the
        /// third the device and timing settings. An option acts only in the pass whose branch
        /// matches it, and options matching no branch are ignored. On the first error the message
        /// is replaced with "Invalid Option" naming the offending text, and processing stops.
        /// </summary>
        private static void SetOptionParam(String[] options)
        {
            if (ArrayIsNullOrEmpty(options)) { return; }
            
            foreach (String s in options)
            {
                if (s == "-e")
                {
                    SafeScAdd(App.options, s);
                }
                else if (s == "-v")
                {
                    // -v (verify only) and -v- (skip verify) exclude each other, so the later one
                    // wins, including across the ini call and the command-line call.
                    if (App.options.Contains("-v-")) App.options.Remove("-v-");
                    SafeScAdd(App.options, s);
                }
                else if (s == "-v-")
                {
                    if (App.options.Contains("-v")) App.options.Remove("-v");
                    SafeScAdd(App.options, s);
                }
                else if (s.StartsWith("-l"))
                {
                    // Any option starting with -l sets the lock bits. The text after the prefix
                    // must be eight 0/1 digits or two hex digits, and only the bare key -l is
                    // stored, which is what FuseWriteAction looks for.
                    App.lockBits = FuseOptionValueToByte(s.Substring(2));
                    if (!ErrorObj.isError)
                    {
                        SafeScAdd(App.options, s.Substring(0, 2));
                    }
                }
                else if (s.StartsWith("-fl"))
                {
                    // -fl works the same way for the low fuse byte and is stored under the key
                    // -fl.
                    App.fuseLo = FuseOptionValueToByte(s.Substring(3));
                    if (!ErrorObj.isError)
                    {
                        SafeScAdd(App.options, s.Substring(0, 3));
                    }
                }

                // The helper only sets isError, so the message is rewritten here to name the whole
                // option; for example, -fl0110 has four digits and yields "Invalid Option.
                // '-fl0110'".
                if (ErrorObj.isError)
                {
                    ErrorObj.setMes(String.Format("Invalid Option. '{0}'", s), ErrorCode.OptionError);
                    return;
                }
            }


            // その他の操作
            foreach (String s in options)
            {
                switch (s)
                {
                    case "-r":
                    case "-rf":
                        SafeScAdd(App.options, s);
                        break;
                    // -w, -w1 and -w2 set the exit pause, and the last one in the list wins.
                    case "-w":
                        App.exitPause = EPause.Usually;
                        break;
                    case "-w1":
                        App.exitPause = EPause.ErrorOccur;
                        break;
                    case "-w2":
                        App.exitPause = EPause.NotPause;
                        break;
                }

                // -rp may carry the number of data bytes per hex record, for example -rp32;
                // GetRecordByteCount limits the value, and only -rp is stored as the key.
                if (s.StartsWith("-rp"))
                {
                    App.hfFlashDataCount = GetRecordByteCount(s.Substring(3));
                    SafeScAdd(App.options, s.Substring(0, 3));
                }

                if (ErrorObj.isError)
                {
                    ErrorObj.setMes(String.Format("Invalid Option. '{0}'", s), ErrorCode.OptionError);
                    return;
                }
            }


            foreach (String s in options)
            {
                // A -pa value rejected by GetPinAssign leaves pinAssign null and flags an error.
                if (s.StartsWith("-pa"))
                {
                    App.pinAssign = GetPinAssign(s.Substring(3));
                    if (App.pinAssign == null) ErrorObj.isError = true;
                }
                else if (s.StartsWith("-dev"))
                {
                    try
                    {
                        // Digits must follow -dev; an empty or non-numeric value throws and is
                        // flagged.
                        App.devidx = UInt32.Parse(s.Substring(4));
                    }
                    catch
                    {
                        ErrorObj.isError = true;
                    }
                }
                else if (s.StartsWith("-ftl"))
                {
                    byte latency = App.ftLatencyTimer;
                    try
                    {
                        // Byte.Parse rejects values above 255, and parsed values above
                        // FT_LATENCYTIMER_DEFAULT (16) are ignored without an error; for example,
                        // -ftl2 sets 2, while -ftl20 keeps the previous value.
                        latency = Byte.Parse(s.Substring(4));
                    }
                    catch
                    {
                        ErrorObj.isError = true;
                    }

                    if ((0 <= latency)&&(latency <= App.FT_LATENCYTIMER_DEFAULT)) App.ftLatencyTimer = latency;
                }
                else if (s.StartsWith("-ftw"))
                {
                    int a_wait = App.ftAddReadAvailableWait;
                    try
                    {
                        // A negative wait parses but is ignored, keeping the previous value.
                        a_wait = int.Parse(s.Substring(4));
                    }
                    catch
                    {
                        ErrorObj.isError = true;
                    }

                    if (0 <= a_wait) App.ftAddReadAvailableWait = a_wait;
                }
                else if (s.StartsWith("-gt"))
                {
                    byte gtime = App.tpiGuardTime;
                    try
                    {
                        // Only values up to TPI_GUARDTIME_MAX (128) are taken; larger byte values
                        // are ignored without an error.
                        gtime = Byte.Parse(s.Substring(3));
                    }
                    catch
                    {
                        ErrorObj.isError = true;
                    }

                    if ((0 <= gtime) && (gtime <= App.TPI_GUARDTIME_MAX)) App.tpiGuardTime = gtime;
                }
                else if (s.StartsWith("-t"))
                {
                    // Everything after -t becomes the device name, lowercased like every other
                    // option; an empty name is accepted here.
                    App.avrName = s.Substring(2);
                }
                else if (s == AvrCmd.GO)
                {
                    SafeScAdd(App.options, s);
                }
                else if (s == AvrCmd.STOP)
                {
                    SafeScAdd(App.options, s);
                }

                // This pass breaks instead of returning, which has the same effect because nothing
                // follows the loop.
                if (ErrorObj.isError)
                {
                    ErrorObj.setMes(String.Format("Invalid Option. '{0}'", s), ErrorCode.OptionError);
                    break;
                }
            }

        }

        /// <summary>
        /// Empty text gives DEFAULT_DATACOUNT, and unparsable text also keeps the default. Zero,
        /// negative or too-large counts become MAX_DATACOUNT, so -rp0 gives the maximum.
        /// </summary>
        private static int GetRecordByteCount(string sn) // -rp
        {
            int n = IntelHexFormat.Record.DEFAULT_DATACOUNT;

            if (String.IsNullOrEmpty(sn)) return n;

            try
            {
                n = int.Parse(sn);
            }
            catch
            {
            }

            if ((n <= 0) || (IntelHexFormat.Record.MAX_DATACOUNT < n)) n = IntelHexFormat.Record.MAX_DATACOUNT;

            return n;
        }

        /// <summary>
        /// Parses exactly four digits, each 0 to 7 and all different; for example, "3210" gives
        /// {3,2,1,0}. A digit is rejected if it appears again anywhere later in the text. Fewer
        /// than four characters or a non-digit makes Substring or int.Parse throw, which returns
        /// null, and characters after the fourth are not parsed.
        /// </summary>
        private static int[] GetPinAssign(String sNums)
        {
            int len = 4;
            int[] nums = new int[len];

            string str;
            int n = 0;

            try
            {
                for (int i = 0; (i < len); i++)
                {
                    str = sNums.Substring(0, 1);
                    sNums = (1 < sNums.Length) ? sNums.Substring(1) : "";

                    n = int.Parse(str);
                    if ((7 < n) || (sNums.Contains(str)))
                    {
                        return null;
                    }
                    nums[i] = n;
                }
            }
            catch
            {
                return null;
            }

            GC.Collect();

            return nums;
        }

        /// <summary>
        /// Entries 0, 1 and 3 become output bits and entry 2 stays an input; for example, {0,1,2,3}
        /// gives 0x01 | 0x02 | 0x08 = 0x0B. Without a four-entry array, TPIWriter's default output
        /// bits are used.
        /// </summary>
        private static byte GetPortMask(int[] pinAssigns)
        {
            if ((pinAssigns == null)||(pinAssigns.Length != 4))
            {
                return TPIWriter.GetBitBangOutBits();
            }

            int portMask = (1 << pinAssigns[0]) | (1 << pinAssigns[1]) | (1 << pinAssigns[3]);
            
            return (byte)portMask;
        }

        /// <summary>
        /// Accepts eight 0/1 characters read MSB first, or two hex digits; for example, "00000110"
        /// and "06" both give 0x06. Any other length or character only sets ErrorObj.isError, so
        /// callers must check that flag before trusting the value.
        /// </summary>
        private static byte FuseOptionValueToByte(string strValue)
        {
            if (strValue == null)
            {
                ErrorObj.isError = true;
                return 0;
            }

            byte retByte = 0;

            if (strValue.Length == 8)
            {
                for (int i = 0; i < 8; i++)
                {
                    if (strValue[i] == '0')
                        retByte = (byte)(retByte << 1);
                    else if (strValue[i] == '1')
                        retByte = (byte)((retByte << 1) | 0x01);
                    else
                        ErrorObj.isError = true;
                }
            }
            else if (strValue.Length == 2)
            {
                try
                {
                    retByte = Byte.Parse(strValue, System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                    ErrorObj.isError = true;
                }
            }
            else
            {
                ErrorObj.isError = true;
            }

            return retByte;
        }

        #endregion

        #region '''     書き込み

        /// <summary>
        /// Erases first if -e was given, then builds the flash image, writes it unless -v, and
        /// verifies it unless -v-; a write or read failure ends the run. With -e and no hex file,
        /// only the erase happens.
        /// </summary>
        private static void MemoryWriteAction()
        {
            if (App.options.Contains("-e"))
            {
                tpiWriter.ChipErase();
                Console.WriteLine();
            }

            // flashのhexファイルが指定されているか
            if (ArrayIsNullOrEmpty(App.flashFiles)) return;


            // 書き込みバッファの作成
            byte[] writeBuffer = null;
            int startAdrs = 0;
            int byteLength = 0;

            //書き込むhexファイルがあれば読み込む
            if (!ArrayIsNullOrEmpty(App.flashFiles))
            {
                // writeBuffer is indexed by absolute flash byte address; startAdrs and byteLength
                // then narrow it to the span that holds data.
                WriteBufferReady(App.flashFiles, ref writeBuffer, avrdev.FlashSizeByte);
                GetWriteMemoryInfo(writeBuffer, ref startAdrs, ref byteLength);

                if (byteLength == 0)
                {
                    Console.WriteLine("Flash memory write size = 0 byte." + Environment.NewLine);
                }
            }


            if ((!App.options.Contains("-v")) && (0 < byteLength))
            {
                Console.Write("Flash memory write {0}byte ", byteLength);
                // WriteProgramMemory receives the whole image, while the trimmed length is used
                // for the message and for verification.
                bool isSuccess = tpiWriter.WriteProgramMemory(writeBuffer);
                if (!isSuccess)
                {
                    AppClose("Flash memory write error.", ErrorCode.FT232_WriteError); // -- exit
                }

                Console.WriteLine();
            }

            if ((!App.options.Contains("-v-")) && (0 < byteLength))
            {
                Console.Write("Verify flash memory ...");
                // Only the trimmed range is read back. The returned array starts at startAdrs,
                // while the write buffer is indexed by absolute address.
                byte[] readBytes = tpiWriter.ReadProgramMemory(startAdrs, byteLength);
                if (readBytes == null)
                {
                    AppClose("Flash memory read error.", ErrorCode.FT232_ReadError); // -- exit
                }

                // Mismatches are listed by address, but an NG result does not change the exit
                // code.
                VerifyMemory(writeBuffer, readBytes, startAdrs, byteLength);
                Console.WriteLine();
            }
        }

        //'' 書き込みバッファの作成

        // params=("書き込み".hexファイルのPath配列, ref (出力)書き込みバッファ) 
        // バッファサイズに足りないファイルは全体に書き込まれます
        private static void WriteBufferReady(String[] hexFiles, ref byte[] writeBuf, int bufSize)
        {
            // Leaves writeBuf untouched, which is null in MemoryWriteAction, when there are no
            // files or the size is zero; GetWriteMemoryInfo then leaves the write length at 0.
            if (ArrayIsNullOrEmpty(hexFiles) || (bufSize == 0))
            {
                return;
            }

            writeBuf = new byte[bufSize];
            for (int i = 0; i < bufSize; i++)
            {
                writeBuf[i] = 0xFF; // 未使用アドレスは0xFF
            }

            // Files are laid into the same buffer in command-line order; the first file with a
            // parse error ends the run with HexFileError, naming the file and the reported line.
            foreach (String path in hexFiles)
            {
                IntelHexFormat.HexFormat.HexFileToWriteBuffer(path, writeBuf);

                if (IntelHexFormat.HFErrorReport.IsError)
                {
                    String mes = IntelHexFormat.HFErrorReport.Mes + " " + path + Environment.NewLine
                                + IntelHexFormat.HFErrorReport.Line;
                    ErrorObj.setMes(mes, ErrorCode.HexFileError);
                    AppClose();
                }
            }
        }

        // params=(書き込みバイト列, ref 書き込み開始Byte位置, ref 書き込みByte長）
        // (先頭,末尾が0xFF)を除外した目的の値を取得する
        // (入出力) = ref
        private static void GetWriteMemoryInfo(byte[] writeBuf, ref int startByteAdrs, ref int readByteLength)
        {
            // Trims blank 16-bit words, where both bytes are 0xFF, from both ends, stepping by
            // two. For example, in a 16-byte buffer with data only at bytes 4 to 6, start stops at
            // 4, end drops from 15 to 7 because pair 6/7 is not blank, and the length is 8 - 4 =
            // 4. An all-0xFF buffer leaves start at Length and gives length 0.
            if (ArrayIsNullOrEmpty(writeBuf))
            {
                return;
            }

            startByteAdrs = 0;
            while (startByteAdrs < writeBuf.Length)
            {
                if ((writeBuf[startByteAdrs] & writeBuf[startByteAdrs + 1]) != 0xFF)
                {
                    break;
                }
                startByteAdrs += 2;
            }


            int end = (writeBuf.Length - 1);
            while (startByteAdrs < end)
            {
                if ((writeBuf[end - 1] & writeBuf[end]) != 0xFF)
                {
                    break;
                }
                end -= 2;
            }

            readByteLength = (end + 1) - startByteAdrs;
        }

        // チェック
        private static void VerifyMemory(byte[] writeBuf, byte[] readBytes, int startAdrs, int length)
        {
            // Compares byte by byte over the trimmed span and prints each mismatch as the absolute
            // address, the written value and the read value; the outcome is only printed, not
            // returned.
            int ngCount = 0;
            for (int i = startAdrs; i < (startAdrs + length); i++)
            {
                if (writeBuf[i] != readBytes[i - startAdrs])
                {
                    ngCount++;
                    Console.WriteLine("Address WW-RR : {0:X4} {1:X2}-{2:X2}", i, writeBuf[i], readBytes[i - startAdrs]);
                }
            }

            Console.WriteLine("->Verify " + ((ngCount == 0) ? "OK" : "NG"));
        }

        #endregion

        #region '       FuseBits

        /// <summary>
        /// For -fl and -l, bits outside the device mask are forced to 1 before writing; for
        /// example, mask 0x07 with -fl00000110 gives 0x06 | 0xF8 = 0xFE. A failed write only prints
        /// COMM_ERROR_MES and verification still runs, and the verify result is printed on a
        /// mismatch or in -v mode.
        /// </summary>
        private static void FuseWriteAction()
        {
            if (App.options.Contains("-fl"))
            {
                byte writeByte = (byte)(App.fuseLo | ~avrdev.FuseMask.Lo);
                String titleMes = ((App.options.Contains("-v")) ? "Verify" : "Write")
                                + String.Format(" fuse byte : Bits = {0} (-FL{1} 0x{2:X2})",
                                    ByteToStrBits(writeByte), ByteToStrBits(App.fuseLo), App.fuseLo);

                Console.WriteLine(titleMes);
                if (!App.options.Contains("-v"))
                {
                    bool isSuccess = tpiWriter.WriteFuseLowBits(writeByte);
                    if (!isSuccess)
                    {
                        Console.WriteLine(TPIWriter.COMM_ERROR_MES);
                    }
                }

                if (!App.options.Contains("-v-"))
                {
                    byte readByte = tpiWriter.ReadFuseLowBits();

                    String resMes = null;
                    bool isCompareSuccess = VerifyFuse(writeByte, readByte, avrdev.FuseMask.Lo, titleMes, out resMes);

                    if ((!isCompareSuccess) || (App.options.Contains("-v")))
                    {
                        Console.WriteLine(resMes);
                    }
                }

                Console.WriteLine();
            }

            if (App.options.Contains("-l"))
            {
                // Lock bits follow the same steps, using LockMask in place of the fuse mask.
                byte writeByte = (byte)(App.lockBits | ~avrdev.LockMask);
                String titleMes = ((App.options.Contains("-v")) ? "Verify" : "Write")
                                + String.Format(" lock bits : Bits = {0} (-L{1} 0x{2:X2})",
                                    ByteToStrBits(writeByte), ByteToStrBits(App.lockBits), App.lockBits);

                Console.WriteLine(titleMes);
                if (!App.options.Contains("-v"))
                {
                    bool isSuccess = tpiWriter.WriteLockBits(writeByte);
                    if (!isSuccess)
                    {
                        Console.WriteLine(TPIWriter.COMM_ERROR_MES);
                    }
                }

                if (!App.options.Contains("-v-"))
                {
                    byte readByte = tpiWriter.ReadLockBits();

                    String resMes = null;
                    bool isCompareSuccess = VerifyFuse(writeByte, readByte, avrdev.LockMask, titleMes, out resMes);

                    if ((!isCompareSuccess) || (App.options.Contains("-v")))
                    {
                        Console.WriteLine(resMes);
                    }
                }

                Console.WriteLine();
            }
        }

        // resMesを返す
        private static bool VerifyFuse(byte writeByte, byte readByte, byte mask, String titleMes, out string resMes)
        {
            string sRead = ByteToStrBits(readByte, mask); // データに関係のないビットは-にする
            string sWrite = ByteToStrBits(writeByte, mask);

            bool result = sRead.Equals(sWrite);
            if (result)
            {
                resMes = "->Verify OK";
            }
            else
            {
                resMes = "->Verify NG : Read =";
                // Pads the NG text to two columns past the '=' in the title, so the read bits line
                // up under the written bits on the line above.
                resMes = resMes.PadRight(titleMes.LastIndexOf("=") + 2, ' ') + sRead;
            }

            return result;
        }

        #endregion

        #region '''     データの読み出し

        /// <summary>
        /// Runs -r, -rf and -rp in that order after any writes, so they show the device as this run
        /// left it.
        /// </summary>
        private static void ReadAction()
        {
            if (App.options.Contains("-r"))
            {
                byte[] recvBytes = tpiWriter.ReadSignatureByte();

                // The flash page size is printed in bytes, as twice FlashWordPerPage.
                Console.WriteLine("Signature byte = {0:X2} {1:X2} {2:X2}", recvBytes[0], recvBytes[1], recvBytes[2]);
                Console.WriteLine("Flash memory size = {0}byte ({1}byte x {2}page)",
                                    avrdev.FlashSizeByte, (avrdev.FlashWordPerPage * 2), avrdev.FlashSizePage);
                Console.WriteLine("EEPROM size = {0}byte ({1}byte x {2}page)",
                                    avrdev.EEPRomSizeByte, avrdev.EEPRomBytePerPage, avrdev.EEPRomSizePage);
                Console.WriteLine();
            }

            if (App.options.Contains("-rf"))
            {
                byte fuseLo = tpiWriter.ReadFuseLowBits();

                // Only the low fuse byte is read and passed; the other two arguments are 0.
                ShowFuseTxtVer(AvrInfoMgr.FUSETXT, fuseLo, 0x00, 0x00);
                Console.WriteLine();

                byte[] calibBytes = tpiWriter.ReadCalibrationByte();

                String sCalib = "OSC Calibration byte : ";
                for (int i = 0; i < calibBytes.Length; i++)
                {
                    sCalib += String.Format("0x{0:X2} ", i);
                }
                sCalib += "= ";
                for (int i = 0; i < calibBytes.Length; i++)
                {
                    sCalib += string.Format("{0} ", calibBytes[i]);
                }
                sCalib += "(decimal)";
                Console.WriteLine(sCalib);

                // Checked after the fuse and calibration reads; a communication error only prints
                // a message, and the run continues.
                if (TPIWriter.IsCommError)
                {
                    Console.WriteLine(TPIWriter.COMM_ERROR_MES);
                }
                
                Console.WriteLine();
            }

            if (App.options.Contains("-rp"))
            {
                // Reads the whole flash, not only a used range, and prints it as Intel HEX with
                // hfFlashDataCount data bytes per record, as set by -rp.
                Console.Write("Flash memory read {0}byte ...", avrdev.FlashSizeByte);
                byte[] readBytes;
                readBytes = tpiWriter.ReadProgramMemory();
                if (readBytes == null)
                {
                    AppClose("Flash memory read error.", ErrorCode.FT232_ReadError); // -- exit
                }

                String[] hexLines = IntelHexFormat.HexFormat.ByteArrayToHexFormat(readBytes, App.hfFlashDataCount);
                if (hexLines == null)
                {
                    ErrorObj.setMes(IntelHexFormat.HFErrorReport.Mes, ErrorCode.HexFileError);
                    AppClose();
                }

                Console.WriteLine();
                foreach (String s in hexLines)
                {
                    Console.WriteLine(s);
                }

                Console.WriteLine();
            }
        }

        // (入力) fuse.txt, fusebyte Low, fusebyte High, fusebyte Ext
        // (出力) ConsoleにFuseBit情報を書き出します
        private static bool ShowFuseTxtVer(string[] fuseTxtLines, byte fuseLo, byte fuseHi, byte fuseEx)
        {
            // Walks the fuse description text as a small state machine. A "Device:" line
            // containing avrdev.Name selects a section, a later "Mode:" line without TPI deselects
            // it, and the first "Low:" line in a selected section starts output. From then on
            // every line is printed until one starts with ';', and the "Low:" line has its last
            // eight characters replaced by the masked fuse bits and the hex value. Any exception
            // is caught and ends the output.
            bool result = false;

            try
            {
                bool isAvrDevice = false;
                bool fuseHead = false;
                foreach (String ln in fuseTxtLines)
                {
                    // Only trailing whitespace is trimmed, so the keywords must start at the first
                    // column to match.
                    string txt = ln.TrimEnd();

                    if (!fuseHead)
                    {
                        if (!isAvrDevice)
                        {
                            if (txt.StartsWith("Device:"))
                            {
                                // 名称を含むか?
                                if (txt.Contains(avrdev.Name))
                                {
                                    isAvrDevice = true;
                                }
                            }
                        }
                        else
                        {
                            if (txt.StartsWith("Mode:"))
                            {
                                // TPIを含むか?
                                if (!txt.Contains("TPI"))
                                {
                                    isAvrDevice = false;
                                }
                            }
                            if (txt.StartsWith("Low:"))
                            {
                                fuseHead = true;
                            }
                        }
                        if (!fuseHead)
                            continue;
                    }

                    if (txt.StartsWith(";"))
                    {
                        break;
                    }

                    if (txt.StartsWith("Low:"))
                    {
                        // For example, fuseLo 0xFE with mask 0x07 turns the line's ending into
                        // "-----110 (FE)".
                        txt = txt.Substring(0, (txt.Length - 8))
                            + ByteToStrBits(fuseLo, avrdev.FuseMask.Lo)
                            + string.Format(" ({0:X2})", fuseLo);
                    }

                    Console.WriteLine(txt);
                }
            }
            catch
            {
                return result; // false
            }

            return result;
        }

        #endregion

        #region '''     Utility

        private static string ByteToStrBits(byte bits)
        {
            return ByteToStrBits(bits, 0xFF);
        }

        //　指定ビットだけ書き出し 0/1, - の3択
        private static string ByteToStrBits(byte bits, byte maskBits)
        {
            string strBits = "";
            // Builds the string MSB first, writing '-' for bits outside maskBits; for example,
            // bits 0x06 with mask 0x0F give "----0110". The loop ends when the byte counter shifts
            // from 0x01 to 0.
            for (byte b = 0x80; 0 < b; b >>= 1)
            {
                strBits += ((maskBits & b) == 0)
                    ? '-'
                    : ((bits & b) == 0)
                        ? '0'
                        : '1';
            }
            return strBits;
        }

        #endregion

    }
}
