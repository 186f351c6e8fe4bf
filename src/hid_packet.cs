/*
 * Builds framed packets, parses received bytes back into packets and drives a firmware upgrade
 * that sends data in chunks. A frame is 0xAA 0x55, length, receiver, sender, command, up to 23
 * data bytes, then a 16-bit little-endian sum of all earlier bytes. unpack takes one byte per call
 * and adds each complete frame with a matching sum to packets. upgrade sends its frames through
 * pack and shares retry, sent and last_packet between calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace ESC_Toolset
{
    class hid_packet
    {
        public const int MAX_DATA_FIELD_LEN = 23;
        public const int PACKET_FIELD_LEN = 8;
        /// <summary>
        /// Fixed fields plus the largest data field: 8 + 23 = 31 bytes.
        /// </summary>
        public const int MAX_PACKET_LEN = 31;

        public hid_packet.Addr selfaddr = hid_packet.Addr.PC;
        public List<DataPacket> packets = new List<DataPacket>();
        public DataPacket temp_packet = new DataPacket();
        /// <summary>
        /// Counts null replies in a row during an upgrade and is reset by any matching reply.
        /// </summary>
        public int retry = 0;
        public int retry_max = 10;
        public UnpackState unpack_state = UnpackState.header_check;
        /// <summary>
        /// Number of bytes already written into temp_packet.buff for the frame being parsed.
        /// </summary>
        public int unpack_pos = 0;

        public UpgradeState upgrade_state = UpgradeState.none;
        public byte[] firmware;
        public int sent = 0;
        public DataPacket last_packet;

        /// <summary>
        /// Each call passes the reply to the last frame, or null if none came, and returns the next
        /// frame or null. Null replies resend last_packet until the eleventh, which sets the state
        /// to none. A reply whose cmd differs returns null and changes no state. For 50 firmware
        /// bytes the request carries no data, so sent stays 0, then chunks of 23, 23 and 4 follow
        /// before upgrade_finish.
        /// </summary>
        public DataPacket upgrade(DataPacket reply)
        {
            if (upgrade_state == UpgradeState.upgrade_request)
            {
                retry = sent = 0;
                return upgrade_send(UpgradeState.upgrade_request_wait_ack, Command.request_upgrade_mode);
            }
            if (upgrade_state == UpgradeState.none || upgrade_state == UpgradeState.end) return null;
            if (reply == null && ++retry > retry_max) upgrade_state = UpgradeState.none;
            if (reply == null) return retry > retry_max ? null : last_packet;
            if (reply.cmd != last_packet.cmd) return null;
            retry = 0;
            sent += last_packet.len;
            if (sent == firmware.Length) return upgrade_send(UpgradeState.end, Command.upgrade_finish);
            return upgrade_send(UpgradeState.send_packet_wait_ack, Command.upgrade_packet, firmware.Skip(sent).Take(MAX_DATA_FIELD_LEN).ToArray());
        }

        DataPacket upgrade_send(UpgradeState next, Command cmd, params byte[] data)
        {
            upgrade_state = next;
            return last_packet = pack(Addr.ESC1, cmd, data);
        }

        /// <summary>
        /// data must fit the 23-byte field. For a ping to ESC1 with no data the sum is
        /// 170+85+0+1+0+1 = 257, stored as 0x01, 0x01.
        /// </summary>
        public DataPacket pack(Addr reciever, Command cmd, params byte[] data)
        {
            var p = new DataPacket { sender = (byte)selfaddr, reciever = (byte)reciever, cmd = (byte)cmd, len = (byte)data.Length };
            new byte[] { 0xAA, 0x55, p.len, p.reciever, p.sender, p.cmd }.CopyTo(p.buff, 0);
            data.CopyTo(p.buff, 6);
            int sum = p.buff.Take(6 + p.len).Sum(b => b);
            p.buff[6 + p.len] = (byte)sum;
            p.buff[7 + p.len] = (byte)(sum >> 8);
            return p;
        }

        /// <summary>
        /// Walks header, length and receiver checks, then collects the remaining bytes until len +
        /// 8 bytes have arrived.
        /// </summary>
        public void unpack(byte b)
        {
            DataPacket p = temp_packet;
            p.buff[unpack_pos++] = b;
            if (unpack_state == UnpackState.header_check)
            {
                // A stray 0xAA restarts matching with it as the first header byte.
                if (b != (unpack_pos == 1 ? 0xAA : 0x55)) unpack_pos = b == 0xAA ? 1 : 0;
                else if (unpack_pos == 2) unpack_state = UnpackState.len_check;
            }
            else if (unpack_state == UnpackState.len_check && (p.len = b) <= MAX_DATA_FIELD_LEN) unpack_state = UnpackState.receiver_check;
            else if (unpack_state == UnpackState.receiver_check && (p.reciever = b) == (byte)selfaddr) unpack_state = UnpackState.receiving;
            else if (unpack_state != UnpackState.receiving || unpack_pos == p.len + PACKET_FIELD_LEN)
            {
                // Reached on a length over 23, a receiver other than selfaddr, or a full frame; a
                // new buffer is made only when a frame is kept, so it is not reused by later
                // frames.
                if (unpack_state == UnpackState.receiving && p.buff[6 + p.len] + (p.buff[7 + p.len] << 8) == p.buff.Take(6 + p.len).Sum(x => x))
                {
                    p.sender = p.buff[4];
                    p.cmd = p.buff[5];
                    packets.Add(p);
                    temp_packet = new DataPacket();
                }
                unpack_state = UnpackState.header_check;
                unpack_pos = 0;
            }
        }

        public class DataPacket
        {
            public byte sender = 0;
            public byte reciever = 0;
            public byte cmd = 0;
            public byte len = 0;
            /// <summary>
            /// Holds a whole packet of 31 bytes, not just the data field.
            /// </summary>
            public byte[] buff = new byte[MAX_PACKET_LEN];
        }
        
        public enum Addr : byte
        {
            PC = 0,
            ESC1,
        }
        
        public enum UnpackState : int
        {
            header_check = 0,
            len_check,
            receiver_check,
            receiving,
        };
        
        public enum Command : byte
        {
            /// <summary>
            /// Codes count up from 1, ping 1 to upgrade_finish 7; inserting a member renumbers all
            /// later ones.
            /// </summary>
            ping = 1,        
            get_version,
            set_version,
            set_addr,

            request_upgrade_mode,
            upgrade_packet,
            
            upgrade_finish,
        };
        
        public enum UpgradeState : byte
        {
            none = 0,
            upgrade_request,
            upgrade_request_wait_ack,
            send_packet,
            send_packet_wait_ack,
            end,
        };
    }
}
