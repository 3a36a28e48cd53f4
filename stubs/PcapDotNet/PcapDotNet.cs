// Compile stand-in for PcapDotNet: only the two types that ConveyMaintenance names.
// No member of them is called; without a capture driver Device.pd stays null.
namespace PcapDotNet.Core
{
    public class PacketDevice { }
}

namespace PcapDotNet.Packets
{
    public class Packet { }
}
