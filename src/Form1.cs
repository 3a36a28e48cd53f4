using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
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

        /// <summary>
        /// One Device per network interface that the setting NetInterfaces allows, each on its own tab.
        /// </summary>
        public SafeList<Device> devices = new SafeList<Device>();
        static int iTransID;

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

        private void Form1_Load(object sender, EventArgs e)
        {
            string[] allowed = Properties.Settings.Default.NetInterfaces.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToArray();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (allowed.Length > 0 && !allowed.Contains(ni.Name)) continue;
                UnicastIPAddressInformation address = ni.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address == null) continue;

                byte[] ip = address.Address.GetAddressBytes(), mask = address.IPv4Mask.GetAddressBytes();
                Device device = new Device(null);
                device.ni = ni;
                device.ip = address.Address.ToString();
                device.broadcastAdr = new IPAddress(ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray()).ToString();
                device.SourceMAC = string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                devices.Add(device);

                TabPage tabPage = new TabPage(ni.Name + " " + device.ip) { AutoScroll = true };
                tabControl.TabPages.Add(tabPage);
                new Thread(() => Discover(device, tabPage)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Pings every module on the device's interface, asks each one for its upstream neighbour,
        /// then starts drawing and polling the tab.
        /// </summary>
        void Discover(Device device, TabPage tabPage)
        {
            try
            {
                UdpRequest ping = new UdpRequest((uint)Interlocked.Increment(ref iTransID), UDP_oper.PACKET_PING_ALL_REQUEST);
                ping.wSourcePort = (ushort)UdpOperPort.Discovering;
                foreach (byte[] answer in Request(device, device.broadcastAdr, ping, UDP_oper.PACKET_PING_RESPONSE, 16, new byte[0]))
                {
                    Module module = new Module(BitConverter.ToUInt32(answer, 5), BitConverter.ToUInt32(answer, 9), BitConverter.ToInt16(answer, 13));
                    module.csIP = new IPAddress(module.dwIP).ToString();
                    module.disPingData.bHW_SubType = answer[15];
                    module.state = OPERATIONS.PING;
                    device.topology.Add(new VisualModule(device, module, tabPage));
                }

                for (int i = 0; i < device.topology.Count; i++)
                {
                    VisualModule vm = device.topology[i];
                    vm.node.state = OPERATIONS.GET_TOPOLOGY;
                    UdpRequest request = new UdpRequest((uint)Interlocked.Increment(ref iTransID), UDP_oper.PACKET_GET_TOPOLOGY, false);
                    request.wSourcePort = (ushort)UdpOperPort.GetTopology;
                    byte[] answer = Request(device, vm.node.csIP, request, UDP_oper.PACKET_GET_TOPOLOGY_RESP, 13, BitConverter.GetBytes(vm.node.dwSerNo)).FirstOrDefault();
                    if (answer == null)
                    {
                        Program._log("No topology answer from " + vm.node.csIP, LogLevel._ioWarning);
                        continue;
                    }
                    uint upstream = BitConverter.ToUInt32(answer, 9);
                    vm.parentVModule = device.topology.Find(v => v.node.dwSerNo == upstream);
                    vm.bLinked_To_PC_switch = vm.node.bLinked_To_PC_switch = upstream == 0;
                }
                Program._log("Found " + device.topology.Count + " modules on " + device.ni.Name + " " + device.ip);

                new DrawTopology(tabPage, device, trackBar, device.topology);
            }
            catch (Exception ex)
            {
                device.lastExceptionDesc = ex.Message;
                Program._log("Discovery on " + device.ni.Name + " " + device.ip + " failed: " + ex.Message, LogLevel._ioError);
            }
        }

        /// <summary>
        /// Sends the request from the device's IP and the request's source port, and returns the
        /// answers that match its oper and dwTransID: every one that comes within a short while, or
        /// the first one.
        /// </summary>
        static List<byte[]> Request(Device device, string destIP, UdpRequest request, UDP_oper answerOper, int answerLength, byte[] arguments)
        {
            List<byte[]> answers = new List<byte[]>();
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(device.ip), request.wSourcePort)))
            {
                udp.EnableBroadcast = true;
                udp.Client.ReceiveTimeout = 500;
                byte[] data = new[] { (byte)request.oper }.Concat(BitConverter.GetBytes(request.dwTransID)).Concat(arguments).ToArray();
                udp.Send(data, data.Length, destIP, request.wDestPort);
                try
                {
                    while (request.bWaitForMultipleAnswers || answers.Count == 0)
                    {
                        IPEndPoint from = null;
                        byte[] answer = udp.Receive(ref from);
                        if (answer.Length >= answerLength && answer[0] == (byte)answerOper && BitConverter.ToUInt32(answer, 1) == request.dwTransID)
                            answers.Add(answer);
                    }
                }
                catch (SocketException) { }     // the wait timed out, or the module is unreachable
            }
            return answers;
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
