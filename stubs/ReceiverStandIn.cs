// A stand-in for the receiver device, not the device itself: it keeps the device's memories in
// public fields and answers the library's requests over the link, so that the example and the tests
// can run the library where no receiver is at hand.
using System;
using System.Collections.Generic;
using System.Linq;
using Norberio.DevComm;

namespace Norberio.Stubs
{
    public class ReceiverStandIn
    {
        public byte[] Versions = new byte[16];
        public byte[] Pll = new byte[10];
        public byte[] AntennaSuggestion = new byte[13];
        // A header of 9 bytes for each group; [output, three frequency bytes] for each channel.
        public byte[][] Headers = new byte[40][];
        public byte[][][] Channels = new byte[40][][];
        public byte[] Serial;
        public byte[] NrMask;
        public byte[] VBat;

        private byte _ad;
        private Queue<WBMsg> _requests = new Queue<WBMsg>();

        public event EventHandler<MsgEventArgs> TxMsg;

        public ReceiverStandIn(byte ad)
        {
            _ad = ad;
            for (int gr = 0; gr < Headers.Length; gr++)
            {
                Headers[gr] = new byte[9];
                Channels[gr] = new byte[60][];
                for (int ch = 0; ch < Channels[gr].Length; ch++)
                {
                    Channels[gr][ch] = new byte[4];
                }
            }
        }

        public void RxMsg(System.Object sender, MsgEventArgs e)
        {
            _requests.Enqueue(e.Message as WBMsg);
        }

        public void Process()
        {
            while (_requests.Count > 0)
            {
                Answer(_requests.Dequeue());
            }
        }

        private void Answer(WBMsg request)
        {
            if (request.Address != _ad && request.Address != 0)
            {
                return;
            }
            byte[] p = request.Payload;
            byte[] reply = p;
            WBMsg.RespCode respCode = WBMsg.RespCode.OK;
            switch (request.Command)
            {
                case (WBMsg.CMD.INFO_SW_VER):
                    reply = Versions;
                    break;
                case (WBMsg.CMD.CHMEM_GR):
                    reply = Keep(ref Headers[p[0]], p, 1);
                    break;
                case (WBMsg.CMD.CHMEM_CH):
                    reply = Keep(ref Channels[p[0]][p[1]], p, 2);
                    break;
                case (WBMsg.CMD.MANUFACTURING):
                    switch (p[0])
                    {
                        case (0x03):
                            reply = Keep(ref Pll, p, 1);
                            break;
                        case (0x23):
                            reply = Keep(ref AntennaSuggestion, p, 1);
                            break;
                        case (0x01):
                            Keep(ref Serial, p, 1);
                            break;
                        case (0x0B):
                            Keep(ref NrMask, p, 1);
                            break;
                        case (0x22):
                            Keep(ref VBat, p, 1);
                            break;
                        case (0x24):
                        case (0x14):
                            break;
                        default:
                            respCode = WBMsg.RespCode.COMMAND_RESPONSE_INCORRECT;
                            reply = new byte[] { p[0] };
                            break;
                    }
                    break;
            }
            WBMsg msg = WBMsg.Create(request.Command, request.Address, reply);
            msg.ResponseCode = respCode;
            TxMsg?.Invoke(this, new MsgEventArgs(msg));
        }

        // A payload longer than its key (the first keyLength bytes) is a write: the bytes after the
        // key are kept. Returns the key followed by what is kept.
        private static byte[] Keep(ref byte[] memory, byte[] payload, int keyLength)
        {
            if (payload.Length > keyLength)
            {
                memory = payload.Skip(keyLength).ToArray();
            }
            return payload.Take(keyLength).Concat(memory).ToArray();
        }
    }
}
