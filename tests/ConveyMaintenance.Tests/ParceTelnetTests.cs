using System.Text;
using Xunit;

namespace ConveyMaintenance.Tests
{
    public class ParceTelnetTests
    {
        static ParceTelnet Parse(string reply)
        {
            return new ParceTelnet(Encoding.ASCII.GetBytes(reply));
        }

        [Fact]
        public void ReadsEveryReadingAfterTheTwoHeadLines()
        {
            ParceTelnet pt = Parse("Port 1\r\n------\r\n[x:0x02] CRC errors\t7\r\n[x:0x1A] Speed\t120\r\n[x:0x02] Again\t9\r\n");

            Assert.Equal(3, pt.parceList.Count);
            Assert.Equal(26, pt.parceList[1].bAddres);
            Assert.Equal("Speed", pt.parceList[1].sName);
            Assert.Equal(120, pt.parceList[1].iValue);
            // The dictionary keeps the first reading of a repeated address.
            Assert.Equal(2, pt.parceDict.Count);
            Assert.Equal(7, pt.parceDict[0x02].iValue);
        }

        [Theory]
        [InlineData("Err: no such port\r\n\r\n[x:0x02] CRC errors\t7\r\n")]
        [InlineData("1\r")]
        public void GivesNothingForAnErrorOrATooShortReply(string reply)
        {
            ParceTelnet pt = Parse(reply);

            Assert.Empty(pt.parceList);
            Assert.Empty(pt.parceDict);
        }
    }
}
