/*
 * Runs the whole window against the loopback modules described by Data and checks discovery,
 * placement, tooltips, zoom, the check menu, the EasyRoll launch, the read error after the modules
 * stop, and the end of polling on close. The form runs its own message loop on a separate thread,
 * so the test changes controls only through Invoke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ConveyMaintenance.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Each line gives serial, IP, revision, subtype, upstream serial, then registers or telnet
        /// counters. Upstream 0 links a module straight to the PC's switch, so 2001 and 2004 become
        /// roots.
        /// </summary>
        const string Data =
            "2001 127.0.0.31 1 0x00 0    18=1 36=3 90=1 58=0x2000\n" +   // motor stalled on the left
            "2002 127.0.0.32 1 0x90 2001 18=1 36=3 90=1 t1:0x02=3\n" +   // lost packets
            "2003 127.0.0.33 1 0x20 2002\n" +
            "2004 127.0.0.34 1 0xC0 0\n";

        /// <summary>
        /// Polls every 100 ms and fails the test after 20 seconds.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 20, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void FindsDrawsAndPollsTheModulesUntilTheWindowCloses()
        {
            // Form1_Load then skips every interface but loopback, which is why devices holds
            // exactly one Device.
            Properties.Settings.Default.NetInterfaces = "lo";
            using (StandIn standIn = new StandIn(Data))
            {
                Form1 form = null;
                Thread ui = new Thread(() => { form = new Form1(); Application.Run(form); });
                // Windows Forms needs an STA thread for its message loop.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();

                // wRow is 1-based, so a row above 0 means placement has run; a non-empty tooltip
                // means at least one polling pass has finished.
                WaitUntil(() => form != null && form.devices.Count == 1 && form.devices[0].topology.Count == 4 &&
                                form.devices[0].topology.All(v => v.readStruct != null && v.readStruct.tooltipText != "" && v.wRow > 0));
                Device lo = form.devices[0];
                VisualModule[] m = Enumerable.Range(0, 4).Select(i => lo.topology.Find(v => v.node.dwSerNo == 2001 + i)).ToArray();

                Assert.Equal("127.255.255.255", lo.broadcastAdr);
                Assert.Equal(new[] { "127.0.0.31", "127.0.0.32", "127.0.0.33", "127.0.0.34" }, m.Select(v => v.node.csIP));
                Assert.Equal(new byte[] { 0x00, 0x90, 0x20, 0xC0 }, m.Select(v => v.node.disPingData.bHW_SubType));
                Assert.Equal(new[] { null, m[0], m[1], null }, m.Select(v => v.parentVModule));
                Assert.Equal(new[] { true, false, false, true }, m.Select(v => v.bLinked_To_PC_switch));
                // 2001 has no parent and starts row 1 at column 1; 2002 and 2003 follow on their
                // parent's row at columns 2 and 3; 2004 has no parent and starts row 2.
                Assert.Equal("1,1 1,2 1,3 2,1", string.Join(" ", m.Select(v => v.wRow + "," + v.wColumn)));

                Assert.Contains("Motor Error:\n✓ Motor stalled", m[0].readStruct.tooltipText);
                Assert.True(m[0].readStruct.bRealTimeErrorToUpdate);
                Assert.Contains("✓ Left Ethernet Port: Lost packets(3/0)", m[1].readStruct.tooltipText);
                Assert.Equal(DrawTopology.colorProblem, m[1].readStruct.colorToUpdate);
                // 2003 sets no register or counter, so every value it reads is 0.
                Assert.Equal("\n ", m[2].readStruct.tooltipText);

                // The track bar rescales every tab: 6 is 200 %.
                TrackBar trackBar = form.Controls.OfType<TrackBar>().Single();
                form.Invoke(new Action(() => trackBar.Value = 6));
                Assert.Equal(80, DrawTopology.Module_Width);
                form.Invoke(new Action(() => trackBar.Value = 2));

                // Unchecking lost Ethernet packets takes their colour away at the next pass.
                ContextMenuStrip menu = (ContextMenuStrip)typeof(Form1).GetField("cmPropertiesMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                form.Invoke(new Action(() => menu.Items[8].PerformClick()));
                Assert.False(Form1.cmProperties[8]);
                WaitUntil(() => m[1].readStruct.colorToUpdate == DrawTopology.colorNoProblem);
                // cmProperties is static, so the second click restores it for any later test.
                form.Invoke(new Action(() => menu.Items[8].PerformClick()));
                Assert.True(Form1.cmProperties[8]);

                // Double-clicking a module starts EasyRoll from its install folder with the module's IP.
                string installDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Industrial Software\\EasyRoll\\";
                Directory.CreateDirectory(installDir);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EasyRoll.exe"), installDir + "EasyRoll.exe", true);
                string easyRollOut = Path.Combine(Path.GetTempPath(), "EasyRoll.txt");
                File.Delete(easyRollOut);
                form.Invoke(new Action(() =>
                {
                    Cursor.Position = m[1].parent.PointToScreen(new System.Drawing.Point(m[1].rect.X + 20, m[1].rect.Y + 20));
                    // OnDoubleClick is protected, so it is called by reflection, with the cursor
                    // placed over module 2002.
                    typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m[1].parent, new object[] { EventArgs.Empty });
                }));
                WaitUntil(() => File.Exists(easyRollOut) && File.ReadAllText(easyRollOut).Trim() == "127.0.0.32");

                standIn.Stop();
                // Once the modules stop serving, the next read fails to connect.
                WaitUntil(() => m[0].readStruct.stateToplogy == StateTopology.ST_READNG_ERR);
                Assert.Equal("\nCan not CONNECT", m[0].readStruct.tooltipText);
                Assert.Equal(DrawTopology.colorProblem, m[0].readStruct.colorToUpdate);

                form.Invoke(new Action(form.Close));
                Assert.True(ui.Join(5000));
                // Form1_FormClosing clears this flag, and that ends the tab's polling loop.
                Assert.False(DrawTopology.bUpdateDict[m[0].parent]);
            }
        }
    }
}
