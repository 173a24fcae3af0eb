/*
 * Computes a 16-bit checksum over a byte array for COM callers. Each lookup-table value is worked
 * out bit by bit in calcEntry rather than read from a stored table.
 */
using System.Runtime.InteropServices;

namespace SCProgrammerDotNetHelpers.CheckSum
{
    //Interface for COM
    public interface ICumCRC16
    {
        int CalculateCRC(ref byte[] data);
    }

    //Class for COM
    [ClassInterface(ClassInterfaceType.None)]
    public class CumCRC16 : ICumCRC16
    {
        /// <summary>
        /// Builds the table value for one byte by XORing in poly for every set bit. poly is shifted
        /// and folded with 0x4003 after each bit, so input 0x01 gives 0xC0C1.
        /// </summary>
        private int calcEntry(byte input)
        {
            byte thebit;
            int entry;
            int poly;

            thebit = 0x01;
            poly = 0xC0C1;
            entry = 0;
            while (thebit != 0)
            {
                if ((input & thebit) != 0)
                    entry = entry ^ poly;
                thebit = (byte)(thebit << 1);
                poly = ((poly << 1) ^ 0x4003);
            }

            return (entry);


        }

        /// <summary>
        /// Starts from zero, so empty data returns 0 and the single byte 0x01 gives 0xC0C1. The
        /// ushort cast keeps only the low 16 bits of each step.
        /// </summary>
        public int CalculateCRC(ref byte[] data)
        {

            ushort crc16 = 0x0000;

            for (int byteCount = 0; byteCount < data.Length; byteCount++)
            {
                crc16 = (ushort)((crc16 >> 8) ^
                              calcEntry((byte)((crc16 & 0x00ff) ^
                               data[byteCount])));
            }
            return crc16;
        }

    }
}
