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
        public int retry = 0;
        public int retry_max = 10;
        public UnpackState unpack_state = UnpackState.header_check;
        public int unpack_pos = 0;

        public DataPacket pack(Addr reciever, Command cmd, byte[] data)
        {
            DataPacket p = new DataPacket { sender = (byte)selfaddr, reciever = (byte)reciever, cmd = (byte)cmd, len = (byte)data.Length };
            new byte[] { 0xAA, 0x55, p.len, p.reciever, p.sender, p.cmd }.CopyTo(p.buff, 0);
            data.CopyTo(p.buff, 6);
            int sum = p.buff.Take(6 + p.len).Sum(b => b);
            p.buff[6 + p.len] = (byte)sum;
            p.buff[7 + p.len] = (byte)(sum >> 8);
            return p;
        }

        public void unpack(byte b)
        {
            DataPacket p = temp_packet;
            p.buff[unpack_pos++] = b;
            switch (unpack_state)
            {
                case UnpackState.header_check:
                    if (b != (unpack_pos == 1 ? 0xAA : 0x55)) unpack_pos = b == 0xAA ? 1 : 0;
                    else if (unpack_pos == 2) unpack_state = UnpackState.len_check;
                    return;
                case UnpackState.len_check:
                    p.len = b;
                    unpack_state = UnpackState.receiver_check;
                    if (b <= MAX_DATA_FIELD_LEN) return;
                    break;
                case UnpackState.receiver_check:
                    p.reciever = b;
                    unpack_state = UnpackState.receiving;
                    if (b == (byte)selfaddr) return;
                    break;
                case UnpackState.receiving:
                    if (unpack_pos < p.len + PACKET_FIELD_LEN) return;
                    int sum = p.buff.Take(6 + p.len).Sum(x => x);
                    if (p.buff[6 + p.len] == (byte)sum && p.buff[7 + p.len] == (byte)(sum >> 8))
                    {
                        p.sender = p.buff[4];
                        p.cmd = p.buff[5];
                        packets.Add(p);
                        temp_packet = new DataPacket();
                    }
                    break;
            }
            unpack_state = UnpackState.header_check;
            unpack_pos = 0;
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
