using System.Linq;
using System.Text;
using Xunit;
using Addr = ESC_Toolset.hid_packet.Addr;
using Command = ESC_Toolset.hid_packet.Command;

namespace ESC_Toolset
{
    public class hid_packet_tests
    {
        hid_packet esc = new hid_packet { selfaddr = Addr.ESC1 };

        [Fact]
        public void packet_goes_from_pc_to_esc()
        {
            var sent = new hid_packet().pack(Addr.ESC1, Command.set_version, Encoding.ASCII.GetBytes("1.2"));
            foreach (byte b in new byte[] { 7, 0xAA, 0 }.Concat(sent.buff)) esc.unpack(b);
            var p = Assert.Single(esc.packets);
            Assert.Equal((byte)Addr.PC, p.sender);
            Assert.Equal((byte)Command.set_version, p.cmd);
            Assert.Equal("1.2", Encoding.ASCII.GetString(p.buff, 6, p.len));
        }

        [Fact]
        public void bad_packets_are_dropped()
        {
            var pc = new hid_packet();
            var bad_sum = pc.pack(Addr.ESC1, Command.ping, new byte[0]).buff;
            bad_sum[6]++;
            var bytes = pc.pack(Addr.PC, Command.ping, new byte[0]).buff.Concat(bad_sum)
                .Concat(new byte[] { 0xAA, 0x55, 24, 1 }).Concat(pc.pack(Addr.ESC1, Command.get_version, new byte[0]).buff);
            foreach (byte b in bytes) esc.unpack(b);
            Assert.Equal((byte)Command.get_version, Assert.Single(esc.packets).cmd);
        }
    }
}
