/*
 * Holds the constants, receiver state and enumerations for a byte-packet protocol. A packet
 * carries sender, receiver, command and length bytes plus a buffer. The enums name the addresses,
 * the unpacking steps, the commands and the upgrade steps.
 */
using System.Collections.Generic;

namespace ESC_Toolset
{
    class hid_recieve_packet
    {
        public const int MAX_DATA_FIELD_LEN = 23;
        public const int PACKET_FIELD_LEN = 8;
        /// <summary>
        /// 31 is MAX_DATA_FIELD_LEN plus PACKET_FIELD_LEN (23 + 8), so it bounds a whole packet.
        /// </summary>
        public const int MAX_PACKET_LEN = 31;

        public hid_recieve_packet.Addr selfaddr = hid_recieve_packet.Addr.PC;
        public List<DataPacket> packets = new List<DataPacket>();
        public DataPacket temp_packet = new DataPacket();
        public int retry = 0;
        public int retry_max = 10;

        public class DataPacket
        {
            public byte sender = 0;
            public byte reciever = 0;
            public byte cmd = 0;
            public byte len = 0;
            /// <summary>
            /// Sized for a whole 31-byte packet rather than only the 23-byte data field.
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
            /// Starting at 1 numbers the rest in order, so get_version is 2 and upgrade_finish is
            /// 7.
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
