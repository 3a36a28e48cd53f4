using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ConveyMaintenance
{
    /// <summary>
    /// Main window: one tab per network interface, the zoom track bar and the menu of checks.
    /// </summary>
    public partial class Form1 : Form
    {
        public enum OPERATIONS { PING, GET_TOPOLOGY }

        public struct DiscoverPingData
        {
            public byte bHW_SubType;
        }

        /// <summary>
        /// The checks that ReadStruct rates, by index: 0 sensor errors, 1 motor errors, 2 sensor
        /// debounce, 3 time in current limit, 4 time over 90C, 5 ON-OFF cycles, 6 overvoltage
        /// count, 7 undervoltage count, 8 lost Ethernet packets, 9 sensor jam.
        /// </summary>
        public static bool[] cmProperties = { true, true, true, true, true, true, true, true, true, true };

        static readonly string[] cmPropertiesText = { "Sensor errors", "Motor errors", "Sensor debounce", "Time in current limit",
            "Time over 90C", "ON-OFF cycles", "Overvoltage count", "Undervoltage count", "Lost Ethernet packets", "Sensor jam" };

        public event Action PropertiesChanged;

        public Form1()
        {
            InitializeComponent();
            for (int i = 0; i < cmProperties.Length; i++)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(cmPropertiesText[i]) { CheckOnClick = true, Checked = cmProperties[i], Tag = i };
                item.CheckedChanged += cmProperties_CheckedChanged;
                cmPropertiesMenu.Items.Add(item);
            }
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            cmPropertiesMenu.Show(btnSettings, 0, btnSettings.Height);
        }

        private void cmProperties_CheckedChanged(object sender, EventArgs e)
        {
            ToolStripMenuItem item = (ToolStripMenuItem)sender;
            cmProperties[(int)item.Tag] = item.Checked;
            if (PropertiesChanged != null) PropertiesChanged();
        }

        /// <summary>
        /// Gives each module its 1-based row and its column; column 0 is the laptop icon. A module
        /// with no parent starts a new row at column 1. A module takes the next column on its
        /// parent's row, or column 1 of a new row when that column is taken or does not fit in the
        /// tab control at this zoom. maxregister gives the number of columns that fit.
        /// </summary>
        public void _update_Topology_based_on_current_screen_and_zoom(SafeList<VisualModule> slVisualM, float zoom, out ushort maxregister)
        {
            // A column is a module (40) and a gap (40) wide at zoom 1.
            maxregister = (ushort)(tabControl.Width / ((40 + 40) * zoom));
            List<VisualModule> placed = new List<VisualModule>();
            ushort lastRow = 0;
            while (placed.Count < slVisualM.Count)
            {
                // Parents are placed before their children. A module whose parent is never placed
                // (a loop in the topology) starts its own row.
                VisualModule vm = slVisualM.Find(v => !placed.Contains(v) && (v.parentVModule == null || placed.Contains(v.parentVModule)))
                               ?? slVisualM.Find(v => !placed.Contains(v));
                VisualModule parent = placed.Contains(vm.parentVModule) ? vm.parentVModule : null;
                ushort row = parent == null ? (ushort)0 : parent.wRow;
                ushort column = parent == null ? (ushort)1 : (ushort)(parent.wColumn + 1);
                if (parent == null || column >= maxregister || placed.Exists(v => v.wRow == row && v.wColumn == column))
                {
                    row = ++lastRow;
                    column = 1;
                }
                vm.wRow = row;
                vm.wColumn = column;
                placed.Add(vm);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Ends every tab's polling loop at its next pass.
            foreach (TabPage tab in DrawTopology.bUpdateDict.Keys)
                DrawTopology.bUpdateDict[tab] = false;
        }
    }
}
