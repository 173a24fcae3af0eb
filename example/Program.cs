/*
 * Takes two paths, sends the first file's bytes to the board, then saves the bytes read back to
 * the second path and prints the write result, the byte count and a four-digit hex CRC-16 of the
 * readback.
 */
using System;
using System.IO;
using SCProgrammerDotNetHelpers.CheckSum;
using SCProgrammerDotNetHelpers.MPC03;

namespace SCProgrammerDotNetHelpers.Example
{
    //Writes a BLK file to the MPC03, then reads the configuration back into another file
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Example.exe <BLK file to write> <file to read into>");
                return 2;
            }

            IMPC03Functions mpc03 = new MPC03Functions();
            ICumCRC16 checkSum = new CumCRC16();
            Byte[] data = File.ReadAllBytes(args[0]);
            int writeResult = mpc03.WriteBLKFile(ref data);
            Console.WriteLine("Write returned: " + writeResult);

            Byte[] readData = mpc03.ReadBLKFile();
            File.WriteAllBytes(args[1], readData);
            Console.WriteLine("Bytes read: " + readData.Length);
            Console.WriteLine("CRC-16: 0x" + checkSum.CalculateCRC(ref readData).ToString("X4"));
            // The read runs whatever the write returned, yet the exit code reports only the write.
            return writeResult;
        }
    }
}
