using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ConveyMaintenance.Tests
{
    public class LayoutTests
    {
        static SafeList<VisualModule> Modules(params int[] parents)
        {
            // parents[i] is the index of module i's parent, or -1 for none.
            SafeList<VisualModule> list = new SafeList<VisualModule>();
            for (int i = 0; i < parents.Length; i++)
                list.Add(new VisualModule(null, new Module((uint)i, 0, 0)));
            for (int i = 0; i < parents.Length; i++)
                if (parents[i] >= 0) list[i].parentVModule = list[parents[i]];
            return list;
        }

        static string Places(SafeList<VisualModule> list)
        {
            return string.Join(" ", Enumerable.Range(0, list.Count).Select(i => list[i].wRow + "," + list[i].wColumn));
        }

        [Fact]
        public void PlacesChainsOnRowsAndBranchesOnNewRows()
        {
            using (Form1 form = new Form1())
            {
                // 0 and 3 hang on the PC; 1 and 4 both follow 0; 2 follows 1; 5 is listed before its parent 6.
                SafeList<VisualModule> list = Modules(-1, 0, 1, -1, 0, 6, 2);
                ushort maxregister;

                form._update_Topology_based_on_current_screen_and_zoom(list, 1f, out maxregister);

                Assert.Equal("1,1 1,2 1,3 2,1 3,1 1,5 1,4", Places(list));
            }
        }

        [Fact]
        public void WrapsAChainThatPassesTheTabsWidth()
        {
            using (Form1 form = new Form1())
            {
                int width = form.Controls.OfType<TabControl>().Single().Width;
                SafeList<VisualModule> list = Modules(-1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11);
                ushort maxregister;

                form._update_Topology_based_on_current_screen_and_zoom(list, 2f, out maxregister);

                Assert.Equal(width / 160, maxregister);
                Assert.Equal(1, list[maxregister - 2].wRow);
                Assert.Equal(maxregister - 1, list[maxregister - 2].wColumn);
                Assert.Equal("2,1", list[maxregister - 1].wRow + "," + list[maxregister - 1].wColumn);
                Assert.Equal("2,2", list[maxregister].wRow + "," + list[maxregister].wColumn);
            }
        }
    }
}
