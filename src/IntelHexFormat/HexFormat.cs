/*
 * Converts between Intel HEX text and a flat byte image. WriteToBuffer parses each line through
 * Record's static state, checks its checksum, and copies data records into writeBuf at the segment
 * offset plus the record address. ByteArrayToHexFormat goes the other way: it cuts the image into
 * records, drops trailing 0xFF pairs and adds a segment record for each new 64 KiB block. Failures
 * are recorded in HFErrorReport and returned as 0 or null.
 */
using System;
using System.Collections.Specialized;
using System.Linq;

namespace IntelHexFormat
{
    internal static class HexFormat
    {
        /// <summary>
        /// ByteArrayToHexFormat accepts images up to 1 MiB, the span reachable with segment
        /// records.
        /// </summary>
        public const int MAX_DATA_SIZE = 1024*1024-1;

        /// <summary>
        /// Hexファイルを読込み、出力配列に格納する。
        /// </summary>
        /// <param name="filepath">ファイルパス</param>
        /// <param name="writeBuf">出力配列</param>
        /// <returns>書込みバイト数</returns>
        public static int HexFileToWriteBuffer(string filepath, byte[] writeBuf)
        {
            // An unreadable file gives null lines, which WriteToBuffer turns into 0.
            var hexRecords = Fn.ReadAllLines(filepath);
            return(WriteToBuffer(hexRecords, writeBuf));
        }

        /// <summary>
        /// Returns the count of data bytes copied, adding each data record's count even when
        /// addresses repeat. 0 means empty input or an error recorded in HFErrorReport. Bytes not
        /// covered by any record keep whatever writeBuf already held.
        /// </summary>
        public static int WriteToBuffer(string[] hexRecords, byte[] writeBuf)
        {
            if (Fn.ArrayIsNullOrEmpty(hexRecords))
                return 0;
            if (Fn.ArrayIsNullOrEmpty(writeBuf))
                return 0;

            string wkLine = null;
            int offsetAdrs = 0;
            int writeBytesCount = 0;
            try
            {
                foreach (string line in hexRecords)
                {
                    wkLine = line.Trim();

                    // Record keeps one parsed line in static properties, so it is reset before
                    // each parse.
                    Record.Reset();
                    // The sum of every record byte, checksum included, must be 0 modulo 256. A
                    // line that fails to parse, blank lines included, gets the same checksum
                    // message.
                    if (!Record.Explode(wkLine) || ((Record.SumRecordBytes() & 0xFF) != 0))
                    {
                        HFErrorReport.Set("HexFormat / " + "Checksum error.", wkLine);
                        return 0;
                    }

                    switch (Record.RecordType)
                    {
                    case Record.TypeID.DataRecord:
                        if (Record.DataCount == 0)
                            continue;

                        // Adrs is a short; read as unsigned, addresses from 0x8000 up keep their value.
                        int adrs = offsetAdrs + (ushort)Record.Adrs;
                        for (int i = 0; i < Record.DataCount; i++)
                        {
                            // The bound is checked per byte, so a record that overruns the buffer
                            // fails after its earlier bytes were already stored.
                            if (writeBuf.Length <= adrs)
                            {
                                HFErrorReport.Set("Address error.", wkLine);
                                return 0;
                            }
                            writeBuf[adrs] = Record.DataBytes[i];
                            adrs++;
                        }
                        writeBytesCount += Record.DataCount;
                        break;

                    case Record.TypeID.SegmentRecord:
                        if (Record.DataCount == 0)
                            continue;
                        // Sets the base for later data records; data bytes 10 00 give 0x1000 << 4
                        // = 0x10000. Other record types are ignored.
                        offsetAdrs = Record.GetOffsetAdrs();
                        break;
                    }
                    // Lines after the end record are not read.
                    if (Record.IsEndRecord)
                        break;
                }
            }
            catch
            {
                // Any exception, such as a non-hex character, is reported together with the last
                // trimmed line.
                HFErrorReport.Set("Hexfile convert error.", wkLine);
                return 0;
            }

            return writeBytesCount;
        }

        public static string[] ByteArrayToHexFormat(byte[] datas)
        {
            return(ByteArrayToHexFormat(datas, Record.DEFAULT_DATACOUNT));
        }
        /// <summary>
        /// Null input or more than 1 MiB gives null; a dataCount outside 1..255 is treated as 255.
        /// </summary>
        public static string[] ByteArrayToHexFormat(byte[] datas, int dataCount)
        {
            if (datas == null || (MAX_DATA_SIZE < datas.Length - 1))
                return null;
            if (dataCount <= 0 || Record.MAX_DATACOUNT < dataCount)
                dataCount = Record.MAX_DATACOUNT;

            int adrs;
            string segmentRecord = null;
            string dataRecord;
            bool writeSegmentRecord = false;
            StringCollection sc = new StringCollection();

            int length;
            for (int i=0; i < datas.Length;  i += dataCount)
            {
                // A record carries only a 16-bit address; the block base goes into the segment
                // record.
                adrs = i % 0x10000;
                
                // セグメントレコード生成
                // The first record in a new 64 KiB block starts below dataCount in it.
                if (adrs < dataCount && 0 < i )
                {
                    // Example with dataCount 16: i = 0x10000 gives adrs 0 and base 0x10000,
                    // encoded as segment 0x1000. The record is held back until this block emits a
                    // data record, so a block that is all 0xFF emits none.
                    segmentRecord = Record.BuildSegmentRecord(i - adrs);
                    if (segmentRecord == null)
                    {
                        HFErrorReport.Set("Segment record error."+string.Format(" 0x{0:X}", i), null);
                        return(null);
                    }
                    writeSegmentRecord = true;
                }

                // データレコード生成
                length = Math.Min(dataCount, datas.Length-i);
                // Pairs are tested from the end; a 16-byte slice ending FF FF FF FF shrinks to 12,
                // while an interior FF FF stays.
                for (int j=length-2;0<=j; j -= 2)
                {
                    if ( (datas[i+j] & datas[i+j+1])!=0xFF)
                        break;
                    length -= 2;     // 最後の2byte離反に0xff0xffが指定されていたら本レコードの長さを減らす。
                }
                // An odd length leaves a first byte that no pair covers; a lone 0xFF makes no record.
                if (length == 1 && datas[i] == 0xFF)
                    length = 0;
                if (length == 0)
                    continue;        // このレコードは作らない。

                // The short cast turns addresses from 0x8000 up into negative values; Implode
                // still prints them as four hex digits, so 0x9000 appears as 9000.
                dataRecord = Record.BuildDataRecord((short)adrs, datas, i, length);
                if (dataRecord == null)
                {
                    HFErrorReport.Set("Data record error." + string.Format(" 0x{0:X}", i), null);
                    return(null);
                }

                if (writeSegmentRecord)
                {
                    Fn.SafeScAdd(sc, segmentRecord);
                    writeSegmentRecord = false;
                }
 
                Fn.SafeScAdd(sc, dataRecord);
            }

            // 終端レコード生成
            Fn.SafeScAdd(sc, Record.BuildEndRecord());

            // 配列に直して返す。
            return(Fn.ScToArray(sc));
        }

    }
}
