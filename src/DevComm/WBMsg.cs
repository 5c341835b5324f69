/*
 * Defines one message on the link: a command from a fixed set, a device address, a response code
 * and a byte payload. Create starts every message as OK, so a side that rejects a request sets
 * ResponseCode afterwards, as ReceiverStandIn does.
 */
using System;

namespace Norberio.DevComm
{
    /// <summary>
    /// One message of the receiver's link: a command for a device address, with the response code
    /// and payload of the reply.
    /// </summary>
    public class WBMsg
    {
        public enum CMD
        {
            GR_SELECTED,
            CH_SELECTED,
            SCAN,
            RF_PLL,
            RF_PLL_LOCKED,
            RF_RSSI,
            RF_DC,
            RESET,
            SYN_ERROR,
            ENCRYPTION,
            AF_LEVEL,
            INFO_SW_VER,
            CHMEM_CH,
            CHMEM_GR,
            MANUFACTURING,
            NOT_READY,
            BUSY
        }

        public enum RespCode
        {
            OK,
            COMMAND_RESPONSE_INCORRECT
        }

        public CMD Command;
        public byte Address;
        public RespCode ResponseCode;
        public byte[] Payload;

        /// <summary>
        /// Throws when Payload is null; a message built with new byte[0] gives 0.
        /// </summary>
        public int PayloadSize
        {
            get { return Payload.Length; }
        }

        public static WBMsg Create(CMD cmd, byte ad, byte[] payload)
        {
            WBMsg msg = new WBMsg();

            msg.Command = cmd;
            msg.Address = ad;
            msg.ResponseCode = RespCode.OK;
            msg.Payload = payload;

            return msg;
        }
    }
}
