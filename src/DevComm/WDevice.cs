/*
 * Holds the link behaviour shared by devices: Send hands a message to whatever is subscribed to
 * TxMsg, and RxMsg turns each incoming message into a DataChanged event. The channel-memory
 * requests use CHMEM_GR and CHMEM_CH for both reading and writing, and only the payload length
 * tells the two apart. CheckForActivityCompleted compares the sent and received counts and, once
 * they match, ends whichever transfer flag is set and reports it through Activity. Events can only
 * be raised inside this class, so derived classes signal through the protected On methods.
 */
using System;

namespace Norberio.DevComm
{
    /// <summary>
    /// Base class of the devices on the receiver's link: sends requests through TxMsg, handles the
    /// replies common to all devices and raises the events of channel memory transfers.
    /// </summary>
    public class WDevice
    {
        // Must agree with the group and channel counts of the derived devices.
        protected static int _grCount = 40;
        /// <summary>
        /// Static, so shared by every device instance in the process.
        /// </summary>
        protected static int _chCount = 60;

        protected bool _chMemReading;
        protected bool _chMemWriting;
        /// <summary>
        /// CheckForActivityCompleted only reads these two counts, and a transfer ends when they are
        /// equal, so both must count the same set of requests.
        /// </summary>
        protected int _nSentCmdCount;
        protected int _nRecRespCount;

        public event EventHandler<MsgEventArgs> TxMsg;
        public event EventHandler<MsgEventArgs> DataChanged;
        public event Action<int, int> ChMemRead;
        public event Action<int> GrMemRead;
        public event Action AllChMemRead;
        public event Action<int, int, string> Activity;
        public event Action<WBMsg.CMD, byte, WBMsg.RespCode> Error;

        public void Send(WBMsg msg)
        {
            // With no TxMsg subscriber the message is dropped without error.
            TxMsg?.Invoke(this, new MsgEventArgs(msg));
        }

        public void RxMsg(System.Object sender, MsgEventArgs e)
        {
            OnDataChanged(e.Message as WBMsg);
        }

        public void SendCmd_ReadGrHeader(byte ad, int gr)
        {
            Send(WBMsg.Create(WBMsg.CMD.CHMEM_GR, ad, new byte[] { (byte)gr }));
        }

        public void SendCmd_ReadCh(byte ad, int gr, int ch)
        {
            Send(WBMsg.Create(WBMsg.CMD.CHMEM_CH, ad, new byte[] { (byte)gr, (byte)ch }));
        }

        public void SendCmd_WriteGrHeader(byte ad, int gr, byte[] header)
        {
            byte[] payload = new byte[1 + header.Length];

            payload[0] = (byte)gr;
            header.CopyTo(payload, 1);

            Send(WBMsg.Create(WBMsg.CMD.CHMEM_GR, ad, payload));
        }

        public void SendCmd_WriteCh(byte ad, int gr, int ch, ChMem.Channel channel)
        {
            // The frequency goes as a count of 250 steps in three bytes, lowest first, the layout
            // that ChMem.GetFreqFromMsgPayload reads.
            int steps = channel.Freq / 250;
            // For 480,000,000 Hz this gives 1,920,000 steps, 0x1D4C00, sent as 0x00, 0x4C, 0x1D;
            // integer division drops any remainder below 250.
            byte[] payload = { (byte)gr, (byte)ch, channel.Output, (byte)steps, (byte)(steps >> 8), (byte)(steps >> 16) };

            Send(WBMsg.Create(WBMsg.CMD.CHMEM_CH, ad, payload));
        }

        protected void CheckForActivityCompleted()
        {
            // Both counts start at 0, so a call made before anything is sent passes this test and
            // then finds neither flag set.
            if (_nRecRespCount != _nSentCmdCount)
            {
                return;
            }
            // Reading is checked first; if both flags were set, only reading ends on this call.
            if (_chMemReading)
            {
                _chMemReading = false;
                OnActivity(1, 1, "Channels memory read.");
                OnAllChMemRead();
            }
            else if (_chMemWriting)
            {
                _chMemWriting = false;
                OnActivity(1, 1, "Channels memory written.");
            }
        }

        protected void OnDataChanged(WBMsg msg)
        {
            DataChanged?.Invoke(this, new MsgEventArgs(msg));
        }

        protected void OnChMemRead(int gr, int ch)
        {
            ChMemRead?.Invoke(gr, ch);
        }

        protected void OnGrMemRead(int gr)
        {
            GrMemRead?.Invoke(gr);
        }

        protected void OnAllChMemRead()
        {
            AllChMemRead?.Invoke();
        }

        protected void OnActivity(int done, int total, string text)
        {
            Activity?.Invoke(done, total, text);
        }

        protected void OnError(WBMsg.CMD cmd, byte code, WBMsg.RespCode respCode)
        {
            Error?.Invoke(cmd, code, respCode);
        }

        protected void OnError(WBMsg.CMD cmd, WBMsg.RespCode respCode)
        {
            OnError(cmd, 0, respCode);
        }
    }
}
