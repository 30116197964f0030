/*
 * Parses and builds single Intel HEX records. Explode splits one line into static properties
 * (count, 16-bit address, type, data, checksum) that WriteToBuffer then reads. Reset and Explode
 * must run before those properties are used, and each parse overwrites the last one. Implode
 * builds a line from its fields and appends the two's-complement checksum; BuildDataRecord,
 * BuildSegmentRecord and BuildEndRecord wrap it for each record type.
 */
using System;
using System.Linq;
using System.Text;

namespace IntelHexFormat
{
    internal static class Record
    {
        /// <summary>
        /// The record types this code reads or writes.
        /// </summary>
        public struct TypeID
        {
            public const byte
                DataRecord    = 0x00,
                EndRecord     = 0x01,
                SegmentRecord = 0x02;
        }

        public static int    DataCount { get; private set; }
        /// <summary>
        /// Stored as a short, so addresses from 0x8000 up read back negative; callers cast to
        /// ushort or take the bytes with masks.
        /// </summary>
        public static short  Adrs      { get; private set; }
        public static byte   RecordType{ get; private set; }
        public static byte[] DataBytes { get; private set; }
        public static byte   Chksum    { get; private set; }
        public static bool   IsEndRecord{ get; private set; }

        /// <summary>
        /// The shortest valid line, which is why Explode rejects anything shorter.
        /// </summary>
        public const string END_RECORD_STRING = ":00000001FF";
        public const int DEFAULT_DATACOUNT = 0x10;
        /// <summary>
        /// The count field is one byte, which caps a record at 255 data bytes.
        /// </summary>
        public const int MAX_DATACOUNT = 0xFF;

        public static void Reset()
        {
            Chksum = 0; Adrs = 0; DataCount = 0;
            // 0xFF matches none of TypeID.
            RecordType = 0xFF;
            DataBytes = null;
            IsEndRecord = false;
        }
        /// <summary>
        /// Masking after the shift keeps the byte correct for negative shorts: -28672 (0x9000)
        /// gives 0x90.
        /// </summary>
        private static byte HiByte(short adrs)
            => (byte)((adrs >> 8) & 0xFF);
        private static byte LoByte(short adrs)
            => (byte)(adrs & 0xFF);

        public const string Mark = ":";
        public static bool Explode(string line)
        {
            if (line == null || line.Length < END_RECORD_STRING.Length)
                return false;

            if (!line.StartsWith(Mark))
                return false;

            // Hex parsing runs outside the try, so non-hex text throws to the caller instead of
            // returning false.
            byte[] bAry = Fn.HexStringToByteArray(line.Substring(Mark.Length));
            if (bAry == null)
                return false;

            try
            {
                int j=0;

                DataCount = bAry[j++];
                // Big-endian: bytes 12 34 give 0x1234.
                Adrs      = (short)((bAry[j]<<8) + bAry[j+1]);
                j += 2;
                RecordType= bAry[j++];
                if (0 < DataCount)
                {
                    DataBytes = new byte[DataCount];
                    // A count larger than the bytes present throws in Array.Copy and yields false;
                    // bytes after the checksum are ignored.
                    Array.Copy(bAry, j, DataBytes, 0, DataCount);
                    j += DataCount;
                }
                // With a count of 0, the checksum follows the type byte directly.
                Chksum       = bAry[j];
            }
            catch
            {
                return(false);
            }

            // Set only after a successful parse; Reset leaves it false otherwise.
            IsEndRecord = (RecordType == Record.TypeID.EndRecord);

            return(true);
        }
        private static string Implode(byte recordType, short adrs, byte[] dataBytes)
        {
            if (Fn.ArrayIsNullOrEmpty(dataBytes))
                return null;
            return Implode(recordType, adrs, dataBytes, 0, dataBytes.Length);
        }
        /// <summary>
        /// Returns null for a null or empty array, a start outside it, a negative length, a slice
        /// past its end, or more than 255 bytes.
        /// </summary>
        private static string Implode(byte recordType, short adrs, byte[] dataBytes, int idxStart, int length)
        {
            if (Fn.ArrayIsNullOrEmpty(dataBytes))
                return null;
            if (idxStart < 0 || dataBytes.Length<=idxStart || length < 0)
                return null;
            if (dataBytes.Length < idxStart+length)
                return null;
            if (MAX_DATACOUNT < length)
                return null;

            int dataCount = length;

            // The sum covers the count, both address bytes, the type and every data byte.
            int chkSum = dataCount + HiByte(adrs) + LoByte(adrs) + recordType;

            var sb = new StringBuilder((dataCount+10)*2);
            sb.AppendFormat("{0:X2}{1:X4}{2:X2}", dataCount, adrs, recordType);
            for (int i=idxStart; i < idxStart+length; i++)
            {
                sb.AppendFormat("{0:X2}", dataBytes[i]);
                chkSum += dataBytes[i];
            }

            chkSum = chkSum & 0xFF;
            // A low byte of 0 keeps the checksum at 0 rather than 0x100, which would print three
            // digits. Example: segment 0x1000 sums 02+00+00+02+10+00 = 0x14, so the checksum is
            // 0xEC and the line is :020000021000EC.
            if (0 < chkSum)
            {
                chkSum = 0x100 - chkSum;
            }

            return(Record.Mark + sb.ToString() + chkSum.ToString("X2"));
        }

        /// <summary>
        /// Trims trailing 0xFF 0xFF pairs, so an all-0xFF slice of even length gives null; an empty
        /// slice also gives null.
        /// </summary>
        public static string BuildDataRecord(short adrs, byte[] dataBytes, int idxStart, int length)
        {
            // Clamped to the bytes left in the array and to 255.
            int adjustLength = Math.Min(length, dataBytes.Length-idxStart);
            if (MAX_DATACOUNT < adjustLength)
                adjustLength = MAX_DATACOUNT;

            if (adjustLength < 1)
                return null;

            // Uses the same pair-from-the-end trimming as ByteArrayToHexFormat; a one-byte slice
            // has no pair to test and is kept.
            for (int i=adjustLength-2;0<=i; i-=2)
            {
                if ( (dataBytes[idxStart+i] & dataBytes[idxStart+i+1])!=0xFF)
                    break;
                adjustLength -= 2;
            }
            if (adjustLength==0)
                return null;

            return Implode(Record.TypeID.DataRecord, adrs, dataBytes, idxStart, adjustLength);
        }
        public static string BuildEndRecord()
        {
            return END_RECORD_STRING;
        }
        public static string BuildSegmentRecord(int offsetAdrs)
        {
            // Bases above 0xF0000 give null. Example: 0x10000 becomes segment 0x1000, sent as data
            // bytes 10 00 at address 0.
            if (0xF0000 < offsetAdrs)
                return null;
            short seg = (short)(offsetAdrs>>4);

            return Implode(Record.TypeID.SegmentRecord, 0, new[] {HiByte(seg),LoByte(seg)});
        }

        /// <summary>
        /// For a validly parsed record the low byte is 0; if DataBytes is missing or short, it
        /// returns a partial sum and raises HFErrorReport.IsError.
        /// </summary>
        public static int SumRecordBytes()
        {
            int Sum = 0;
            try
            {
                Sum = DataCount + HiByte(Adrs) + LoByte(Adrs) + RecordType;
                for (int k = 0; k < DataCount; k++)
                {
                    Sum += DataBytes[k];
                }
                Sum += Chksum;
            }
            catch
            {
                HFErrorReport.IsError = true;
            }
            return Sum;
        }
        /// <summary>
        /// Combines up to four data bytes big-endian and shifts left by 4; returns 0 for other
        /// record types or longer data. Example: 10 00 gives 0x10000.
        /// </summary>
        public static int GetOffsetAdrs()
        {
            if (Record.TypeID.SegmentRecord != RecordType)
                return 0;
            if (4 < DataCount)
                return 0;

            int   ans = 0;
            for (int i = 0; i < DataCount; i++)
                ans = (ans << 8) | DataBytes[i];
            ans <<= 4;
            
            return ans;
        }
    }
}
