/*
 * Runs full channel-memory transfers between an MPR30Eng and a ReceiverStandIn joined through
 * their TxMsg events, recording every request the device sends and every Activity text. One test
 * reads the receiver's memory into the device's ChMem image and checks the request order, the
 * events and the decoded values. The other changes one channel, writes the image back and reads it
 * again.
 */
using System.Collections.Generic;
using Norberio.DevComm;
using Norberio.Devices.MPR30Eng;
using Norberio.Stubs;
using Xunit;
using CMD = Norberio.DevComm.WBMsg.CMD;

namespace MPR30EngTests
{
    public class ChMemTests
    {
        private const byte Ad = 3;
        private readonly MPR30Eng _dev = new MPR30Eng(Ad);
        private readonly ReceiverStandIn _receiver = new ReceiverStandIn(Ad);
        private readonly List<WBMsg> _sent = new List<WBMsg>();
        private readonly List<string> _activity = new List<string>();

        public ChMemTests()
        {
            _dev.TxMsg += _receiver.RxMsg;
            _receiver.TxMsg += _dev.RxMsg;
            // This handler is added after the receiver's, but the receiver only queues, so _sent
            // holds each request before any reply is handled.
            _dev.TxMsg += (sender, e) => _sent.Add((WBMsg)e.Message);
            _dev.Activity += (done, total, text) => _activity.Add(text);
        }

        [Fact]
        public void ReadChMemFillsTheImageWithWhatTheReceiverHolds()
        {
            byte[] header = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            _receiver.Headers[2] = header;
            // 0x1CAFC0 is 1,880,000 steps; times 250 that is 470,000,000 Hz.
            _receiver.Channels[0][0] = new byte[] { 1, 0xC0, 0xAF, 0x1C };
            // One step gives 250 Hz.
            _receiver.Channels[39][59] = new byte[] { 2, 1, 0, 0 };
            int allRead = 0, groupsRead = 0, channelsRead = 0;
            _dev.AllChMemRead += () => allRead++;
            _dev.GrMemRead += gr => groupsRead++;
            _dev.ChMemRead += (gr, ch) => channelsRead++;

            _dev.ReadChMem();
            Assert.Equal(40 * 61, _sent.Count);
            // Each group takes 61 requests, its header and then its 60 channels, so index 61 opens
            // group 1 and index 121 is its channel 59.
            Assert.Equal(CMD.CHMEM_GR, _sent[61].Command);
            Assert.Equal(new byte[] { 1 }, _sent[61].Payload);
            Assert.Equal(CMD.CHMEM_CH, _sent[121].Command);
            Assert.Equal(new byte[] { 1, 59 }, _sent[121].Payload);
            _receiver.Process();

            Assert.Equal(1, allRead);
            Assert.Equal(40, groupsRead);
            Assert.Equal("Channels memory read.", _activity[_activity.Count - 1]);
            Assert.Equal(header, _dev.ChMem.Groups[2].Header);
            Assert.Equal(new ChMem.Channel(1, 470000000), _dev.ChMem.Groups[0].Channels[0]);
            Assert.Equal(new ChMem.Channel(2, 250), _dev.ChMem.Groups[39].Channels[59]);
            // Every channel still at frequency 0 is asked again once the read is complete.
            Assert.Equal(40 * 61 + 40 * 60 - 2, _sent.Count);

            int before = channelsRead;
            // Group 40 and channel 60 lie one past the last index, and the test expects these
            // replies to raise no ChMemRead.
            _dev.RxMsg(this, new MsgEventArgs(WBMsg.Create(CMD.CHMEM_CH, Ad, new byte[] { 40, 0, 1, 1, 0, 0 })));
            _dev.RxMsg(this, new MsgEventArgs(WBMsg.Create(CMD.CHMEM_CH, Ad, new byte[] { 0, 60, 1, 1, 0, 0 })));
            Assert.Equal(before, channelsRead);
        }

        [Fact]
        public void WriteChMemWritesTheChangedImageBack()
        {
            _dev.ReadChMem();
            _receiver.Process();
            _dev.ChMem.Groups[5].Channels[7] = new ChMem.Channel(3, 480000000);
            _activity.Clear();

            _dev.WriteChMem();
            _receiver.Process();

            // 480,000,000 Hz is 1,920,000 steps, 0x1D4C00, kept lowest byte first.
            Assert.Equal(new byte[] { 3, 0x00, 0x4C, 0x1D }, _receiver.Channels[5][7]);
            // Started, one report an echo, then done once every echo is in.
            Assert.Equal(2 + 40 * 61, _activity.Count);
            Assert.Equal("Channels memory written.", _activity[_activity.Count - 1]);

            _dev.ReadChMem();
            _receiver.Process();
            Assert.Equal(new ChMem.Channel(3, 480000000), _dev.ChMem.Groups[5].Channels[7]);
        }
    }
}
