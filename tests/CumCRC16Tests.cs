/*
 * Checks CumCRC16 on the ASCII digits 1 to 9, where 0xBB3D is the usual CRC-16 check value, and on
 * empty input, which gives 0.
 */
using System.Text;
using SCProgrammerDotNetHelpers.CheckSum;
using Xunit;

namespace SCProgrammerDotNetHelpers.Tests
{
    public class CumCRC16Tests
    {
        [Fact]
        public void CalculateCRCGivesCRC16CheckValue()
        {
            ICumCRC16 checkSum = new CumCRC16();
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            byte[] empty = new byte[0];
            Assert.Equal(0xBB3D, checkSum.CalculateCRC(ref check));
            Assert.Equal(0, checkSum.CalculateCRC(ref empty));
        }
    }
}
