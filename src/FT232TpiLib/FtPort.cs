/*
 * Holds the static port-bit masks for the four bit-bang pins, shared by all callers; SetBit turns
 * pin numbers into masks, so pin 2 gives 0x04.
 */
namespace FT232TpiLib
{
    internal struct FtPort
    {
        public static byte RESET = 0x02, SCK = 0x01;
        public static byte MISO = 0x10, MOSI= 0x04;
        public static void SetBit(BitBangPin reset, BitBangPin sck, BitBangPin miso, BitBangPin mosi)
        {
            RESET = (byte)(0x01<<(int)reset);
            SCK   = (byte)(0x01<<(int)sck);
            MISO  = (byte)(0x01<<(int)miso);
            MOSI  = (byte)(0x01<<(int)mosi);
        }
    }
}
