using System.Drawing;
using System.Text;
using Xunit;

namespace ConveyMaintenance.Tests
{
    public class ReadStructTests
    {
        static ReadStruct Rated()
        {
            ReadStruct rs = new ReadStruct();
            rs.SetColorNoProblem();
            return rs;
        }

        /// <summary>Registers 10000..10019 of an AI module; counters are two words, low word first.</summary>
        static ushort[] Counters(int oper, int currLim, int over90, int cycles, int overVolt, int underVolt)
        {
            ushort[] regs = new ushort[20];
            int[] values = { oper, currLim, over90, cycles, overVolt, underVolt };
            for (int i = 0; i < values.Length; i++)
            {
                regs[8 + 2 * i] = (ushort)values[i];
                regs[9 + 2 * i] = (ushort)(values[i] >> 16);
            }
            return regs;
        }

        [Theory]
        [InlineData(1000, 0, 0, 0, 0, 0, "Transparent")]
        [InlineData(1000, 150, 0, 0, 0, 0, "Orange")]     // over 10 % of the operating time in current limit
        [InlineData(1000, 250, 0, 0, 0, 0, "Red")]        // over 20 %
        [InlineData(1000, 0, 60, 0, 0, 0, "Red")]         // over 5 % above 90C
        [InlineData(0, 0, 0, 25000001, 0, 0, "Red")]      // ON-OFF cycles are absolute; the high word counts
        [InlineData(0, 0, 0, 0, 1, 0, "Red")]             // voltage events per cycle: with no cycles any event
        [InlineData(0, 0, 0, 100000, 0, 60, "Orange")]    // undervoltage over 0.05 % of cycles
        public void RatesTheMotorCounters(int oper, int currLim, int over90, int cycles, int overVolt, int underVolt, string colour)
        {
            ReadStruct rs = Rated();

            string s = rs.GetModbusString(Counters(oper, currLim, over90, cycles, overVolt, underVolt));

            Assert.Equal(Color.FromName(colour), rs.colorTemp);
            Assert.Contains("ON-OFF Cycles: " + cycles + "\n", s);
        }

        [Fact]
        public void MotorCountersMarkTheirLinesAndSkipWhatIsMissing()
        {
            ReadStruct rs = Rated();

            string s = rs.GetModbusString(Counters(1000, 150, 60, 0, 0, 0));

            Assert.Contains("Operating Time: 1000 min\n* Time in current limit: 150 min\n✓ Time over 90C: 60 min\n", s);
            Assert.Equal("-\n", rs.GetModbusString(null));
            Assert.Equal("-\n", rs.GetModbusString(new ushort[19]));
        }

        static ParceTelnet Port(params int[] counters)
        {
            StringBuilder reply = new StringBuilder("Port\r\n----\r\n");
            for (int key = 1; key <= 8; key++)
                reply.AppendFormat("[x:0x{0:X2}] Counter {0}\t{1}\r\n", key, counters[key - 1]);
            return new ParceTelnet(Encoding.ASCII.GetBytes(reply.ToString()));
        }

        [Fact]
        public void CountsLostPacketsInTwoGroups()
        {
            ReadStruct rs = Rated();
            Assert.Equal("Left: No error\n", rs.GetTelnetString("Left: ", Port(9, 0, 9, 0, 0, 0, 0, 0)));
            Assert.Equal(DrawTopology.colorNoProblem, rs.colorTemp);

            Assert.Equal("* Left: Lost packets(2/0)\n", rs.GetTelnetString("Left: ", Port(0, 1, 0, 0, 0, 0, 0, 1)));
            Assert.Equal(DrawTopology.colorWarning, rs.colorTemp);

            Assert.Equal("✓ Right: Lost packets(1/3)\n", rs.GetTelnetString("Right: ", Port(0, 0, 0, 1, 0, 2, 1, 0)));
            Assert.Equal(DrawTopology.colorProblem, rs.colorTemp);

            Assert.Equal("Right: -", rs.GetTelnetString("Right: ", null));
            // An "Err:" answer or none leaves the counters out, and reads like no reply.
            Assert.Equal("Right: -", rs.GetTelnetString("Right: ", new ParceTelnet(Encoding.ASCII.GetBytes("Err: busy\r\n"))));
        }

        [Fact]
        public void ReportsSensorAndMotorErrorsOfEachSide()
        {
            ReadStruct rs = new ReadStruct
            {
                sensErr = new ushort[] { 0x1, 0x1 },  // left gain error; left sensor not connected
                Pin2 = 0x108,
                moduleCFGL = 1,
                mtrErrL = 0x2000,                    // motor stalled
                mtrErrR = 0x003F,                    // bits below 0x0040 are no motor error
            };

            Assert.Equal("\n✓ Sensor Gain Error\n✓ Sensor is not Connected\nMotor Error:\n✓ Motor stalled\n", rs.GetModuleErrs(0x00, true));
            Assert.True(rs.bRealTimeError);

            rs.bRealTimeError = false;
            Assert.Equal("", rs.GetModuleErrs(0x00, false));
            Assert.False(rs.bRealTimeError);

            // Subtype 4 swaps the sides: its left is the right registers.
            Assert.Equal("", rs.GetModuleErrs(0x04, true));
            Assert.Contains("Motor stalled", rs.GetModuleErrs(0x04, false));
        }

        [Fact]
        public void AnUncheckedCheckKeepsItsTextButRaisesNoError()
        {
            ReadStruct rs = new ReadStruct { sensorJamR = 1 };
            Form1.cmProperties[9] = false;
            try
            {
                Assert.Equal("\n✓ DownstreamSensor Jam\n", rs.GetJamErr());
                Assert.False(rs.bRealTimeError);
            }
            finally { Form1.cmProperties[9] = true; }

            rs.GetJamErr();
            Assert.True(rs.bRealTimeError);
        }

        [Fact]
        public void TheColourOnlyEscalates()
        {
            ReadStruct rs = new ReadStruct();
            rs.colorTemp = DrawTopology.colorWarning;
            Assert.Equal(DrawTopology.colorText, rs.colorTemp);

            rs.SetColorNoProblem();
            rs.colorTemp = DrawTopology.colorWarning;
            rs.colorTemp = DrawTopology.colorNoProblem;
            Assert.Equal(DrawTopology.colorWarning, rs.colorTemp);

            rs.colorTemp = DrawTopology.colorProblem;
            rs.colorTemp = DrawTopology.colorWarning;
            Assert.Equal(DrawTopology.colorProblem, rs.colorTemp);
        }
    }
}
