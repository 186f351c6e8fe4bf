/*
 * Tests two hid_packet instances, a default one acting as PC and one set to ESC1, by packing on
 * one and feeding the bytes one at a time into the other's unpack. The checks cover header fields
 * and payload, the dropping of misaddressed, corrupted and partial input, and the firmware upgrade
 * exchange with its resend limit.
 */
using System.Collections.Generic;
using System.Linq;
using ESC_Toolset;
using Xunit;
using Addr = ESC_Toolset.hid_packet.Addr;
using Command = ESC_Toolset.hid_packet.Command;

public class hid_packet_tests
{
    hid_packet pc = new hid_packet(), esc = new hid_packet { selfaddr = Addr.ESC1 };

    /// <summary>
    /// Asserts that the stream yields exactly one packet, then clears the list so the next call
    /// starts empty.
    /// </summary>
    static hid_packet.DataPacket feed(hid_packet h, IEnumerable<byte> bytes)
    {
        foreach (byte b in bytes) h.unpack(b);
        var p = Assert.Single(h.packets);
        h.packets.Clear();
        return p;
    }

    [Fact]
    public void packet_goes_from_pc_to_esc()
    {
        // The stray leading bytes must be skipped, and the payload starts at offset 6.
        var p = feed(esc, new byte[] { 7, 0xAA, 0 }.Concat(pc.pack(Addr.ESC1, Command.set_version, "1.2"u8.ToArray()).buff));
        Assert.Equal(new byte[] { 0, 3, 3 }, new[] { p.sender, p.cmd, p.len });
        Assert.Equal("1.2"u8.ToArray(), p.buff.Skip(6).Take(3));
    }

    [Fact]
    public void bad_packets_are_dropped()
    {
        var bad_sum = pc.pack(Addr.ESC1, Command.ping).buff;
        // Changing byte 6 must make this packet fail its check.
        bad_sum[6]++;
        var bytes = pc.pack(Addr.PC, Command.ping).buff.Concat(bad_sum).Concat(new byte[] { 0xAA, 0x55, 24, 1 });
        Assert.Equal((byte)Command.get_version, feed(esc, bytes.Concat(pc.pack(Addr.ESC1, Command.get_version).buff)).cmd);
    }

    [Fact]
    public void upgrade_sends_the_file_and_gives_up_without_replies()
    {
        pc.firmware = Enumerable.Range(0, 50).Select(i => (byte)i).ToArray();
        pc.upgrade_state = hid_packet.UpgradeState.upgrade_request;
        var data = new List<byte>();
        hid_packet.DataPacket sent = pc.upgrade(null), p = null;
        // The ESC echoes each command back, which moves pc.upgrade on until it returns null, and p
        // keeps the last packet the ESC received.
        for (; sent != null; sent = pc.upgrade(feed(pc, esc.pack(Addr.PC, (Command)p.cmd).buff)))
            if ((p = feed(esc, sent.buff)).cmd == (byte)Command.upgrade_packet) data.AddRange(p.buff.Skip(6).Take(p.len));
        Assert.Equal(pc.firmware, data);
        Assert.Equal((byte)Command.upgrade_finish, p.cmd);
        Assert.Equal(hid_packet.UpgradeState.end, pc.upgrade_state);

        pc.upgrade_state = hid_packet.UpgradeState.upgrade_request;
        sent = pc.upgrade(null);
        // With no replies, the same packet is resent retry_max times before upgrade gives up and
        // resets the state.
        for (int i = 0; i < pc.retry_max; i++) Assert.Same(sent, pc.upgrade(null));
        Assert.Null(pc.upgrade(null));
        Assert.Equal(hid_packet.UpgradeState.none, pc.upgrade_state);
    }
}
