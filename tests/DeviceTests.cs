/*
 * Drives an MPR30Eng with no receiver attached. Requests are only recorded from TxMsg, and replies
 * are built by hand and fed to RxMsg, so each test controls exactly which bytes come back. The
 * handlers record DataChanged messages and Error triples. This lets the tests check what the
 * device sends and how it reacts to replies of right and wrong size, to rejected replies and to
 * the end of a channel-memory read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Norberio.DevComm;
using Norberio.Devices.MPR30Eng;
using Xunit;
using CMD = Norberio.DevComm.WBMsg.CMD;

namespace MPR30EngTests
{
    public class DeviceTests
    {
        private const byte Ad = 7;
        private readonly MPR30Eng _dev = new MPR30Eng(Ad);
        private readonly List<WBMsg> _sent = new List<WBMsg>();
        private readonly List<WBMsg> _changed = new List<WBMsg>();
        private readonly List<(CMD, byte, WBMsg.RespCode)> _errors = new List<(CMD, byte, WBMsg.RespCode)>();

        public DeviceTests()
        {
            _dev.TxMsg += (sender, e) => _sent.Add((WBMsg)e.Message);
            _dev.DataChanged += (sender, e) => _changed.Add((WBMsg)e.Message);
            _dev.Error += (cmd, code, respCode) => _errors.Add((cmd, code, respCode));
        }

        private void Hand(WBMsg msg)
        {
            _dev.RxMsg(this, new MsgEventArgs(msg));
        }

        /// <summary>
        /// Create marks the reply OK; tests that need a rejected reply set ResponseCode themselves.
        /// </summary>
        private void Reply(CMD cmd, params byte[] payload)
        {
            Hand(WBMsg.Create(cmd, Ad, payload));
        }

        [Fact]
        public void VersionsReplySetsTheFourVersionsOnlyWhenSixteenBytes()
        {
            // Each version takes four bytes with the third the most significant, so 3, 2, 1, 0
            // reads as 1.2.3.
            Reply(CMD.INFO_SW_VER, 3, 2, 1, 0, 6, 5, 4, 0, 9, 8, 7, 0, 12, 11, 10, 0);
            Assert.Equal(new Version(1, 2, 3), _dev.ProdVersion);
            Assert.Equal(new Version(4, 5, 6), _dev.MicroVersion);
            Assert.Equal(new Version(7, 8, 9), _dev.DspDecVersion);
            Assert.Equal(new Version(10, 11, 12), _dev.DspE2Version);
            Assert.Single(_changed);

            // A four-byte reply must change nothing and raise no DataChanged.
            Reply(CMD.INFO_SW_VER, 9, 9, 9, 0);
            Assert.Equal(new Version(1, 2, 3), _dev.ProdVersion);
            Assert.Single(_changed);
        }

        [Fact]
        public void PllSetupWrittenAndHandedBackIsReadBack()
        {
            // -300 fits the short field; the written request is handed back as its own reply, the
            // way the receiver's echo would be.
            _dev.SendCmd_WriteRfMemPll(new PllSetup(-300, 900, 16000000, 40));
            Hand(_sent.Last());
            PllSetup pll = _dev.PllSetup;
            Assert.Equal(-300, pll.MinFreq);
            Assert.Equal(900, pll.MaxFreq);
            Assert.Equal(16000000, pll.xTal);
            Assert.Equal(40, pll.RDiv);

            _dev.SendCmd_ReadRfMemPll();
            Assert.Equal(new byte[] { 0x03 }, _sent.Last().Payload);
            // Nine bytes follow the sub-command where the receiver's PLL memory holds ten, and the
            // setup object must stay the same one.
            Reply(CMD.MANUFACTURING, 0x03, 1, 2, 3, 4, 5, 6, 7, 8, 9);
            Assert.Same(pll, _dev.PllSetup);
        }

        [Fact]
        public void AntennaSuggestionHandedBackIsReadAndAnotherSizeIsAnError()
        {
            _dev.SendCmd_WriteAntennaSuggestionData(470, 790, "ANT", "UHF", "LOW");
            Hand(_sent.Last());
            MPR30Eng.AntennaSuggestionData data = _dev._antennaSuggestionData;
            Assert.Equal((470, 790), (data.freq1MHz, data.freq2MHz));
            Assert.Equal(new[] { "ANT", "UHF", "LOW" }, new[] { data.str1, data.str2, data.str3 });
            Assert.Single(_changed);

            // The reply itself is marked OK, yet the error carries the sub-command 0x23 and
            // COMMAND_RESPONSE_INCORRECT.
            Reply(CMD.MANUFACTURING, 0x23, 1, 2);
            Assert.Equal((CMD.MANUFACTURING, (byte)0x23, WBMsg.RespCode.COMMAND_RESPONSE_INCORRECT), Assert.Single(_errors));
        }

        [Fact]
        public void ManufacturingCommandsSendTheirSubCommandAndBytes()
        {
            byte[] mask = Enumerable.Range(1, MPR30Eng.NR_EN_BIT_MASK_BYTE_SIZE).Select(i => (byte)i).ToArray();
            // A mask one byte short must throw before anything is sent.
            Assert.Throws<Exception>(() => _dev.SendCmd_WriteNrBitMask(new byte[MPR30Eng.NR_EN_BIT_MASK_BYTE_SIZE - 1]));
            Assert.Empty(_sent);

            _dev.SendCmd_WriteDebugSerial("AB12");
            _dev.SendCmd_WriteDebugSerial("0123456789ABCDEFGH");
            _dev.SendCmd_WriteNrBitMask(mask);
            _dev.SendCmd_DebugCalAdcVBat(3.3f);
            _dev.SendCmd_ResetE2Error();
            _dev.SendCmd_SwitchToDspDebugProtocol();

            // A short serial is padded with spaces and a long one is cut, both to 16 characters
            // after the sub-command byte 0x01.
            Assert.Equal(Encoding.ASCII.GetBytes("\u0001AB12            "), _sent[0].Payload);
            Assert.Equal(Encoding.ASCII.GetBytes("\u00010123456789ABCDEF"), _sent[1].Payload);
            Assert.Equal(new byte[] { 0x0B }.Concat(mask), _sent[2].Payload);
            // 3.3 V goes out as 3300 mV, 0x0CE4, lowest byte first.
            Assert.Equal(new byte[] { 0x22, 0xE4, 0x0C }, _sent[3].Payload);
            Assert.Equal(new byte[] { 0x24 }, _sent[4].Payload);
            Assert.Equal(new byte[] { 0x14 }, _sent[5].Payload);
            Assert.All(_sent, msg => Assert.Equal(CMD.MANUFACTURING, msg.Command));
            // Only the last request, the switch to the DSP debug protocol, goes to address 0.
            Assert.Equal(new byte[] { Ad, Ad, Ad, Ad, Ad, 0 }, _sent.Select(msg => msg.Address));
        }

        [Fact]
        public void ReadChMemEndsWhenTheLastReplyIsAHeader()
        {
            int allRead = 0;
            _dev.AllChMemRead += () => allRead++;
            _dev.ReadChMem();
            for (byte gr = 0; gr < MPR30Eng.GR_COUNT; gr++)
            {
                for (byte ch = 0; ch < MPR30Eng.CH_COUNT; ch++)
                {
                    // Each channel gets one step, 250 Hz, so no channel is left at 0 Hz.
                    Reply(CMD.CHMEM_CH, gr, ch, 0, 1, 0, 0);
                }
            }
            // All channel replies come first, so the read ends only with the last group header.
            for (byte gr = 0; gr < MPR30Eng.GR_COUNT; gr++)
            {
                Assert.Equal(0, allRead);
                Reply(CMD.CHMEM_GR, gr, 1, 2, 3, 4, 5, 6, 7, 8, 9);
            }
            Assert.Equal(1, allRead);
        }

        [Fact]
        public void RepliesCommonToAllDevicesRaiseDataChanged()
        {
            CMD[] common = { CMD.GR_SELECTED, CMD.CH_SELECTED, CMD.SCAN, CMD.RF_PLL, CMD.RF_PLL_LOCKED, CMD.RF_RSSI,
                             CMD.RF_DC, CMD.RESET, CMD.SYN_ERROR, CMD.ENCRYPTION, CMD.AF_LEVEL };
            foreach (CMD cmd in common)
            {
                Reply(cmd, 1);
            }
            Assert.Equal(common, _changed.Select(msg => msg.Command));
        }

        [Fact]
        public void RejectedRepliesRaiseErrorButNotForAChannel()
        {
            WBMsg.RespCode rejected = WBMsg.RespCode.COMMAND_RESPONSE_INCORRECT;
            foreach (CMD cmd in new[] { CMD.NOT_READY, CMD.BUSY, CMD.MANUFACTURING, CMD.SCAN, CMD.CHMEM_CH })
            {
                WBMsg msg = WBMsg.Create(cmd, Ad, new byte[] { 0x42 });
                msg.ResponseCode = rejected;
                Hand(msg);
            }
            // Payload byte 0x42 is the error code except for SCAN, which reports 0, and CHMEM_CH
            // raises no error.
            Assert.Equal(new[] { (CMD.NOT_READY, (byte)0x42, rejected), (CMD.BUSY, (byte)0x42, rejected),
                                 (CMD.MANUFACTURING, (byte)0x42, rejected), (CMD.SCAN, (byte)0, rejected) }, _errors);
            // No rejected reply raises DataChanged.
            Assert.Empty(_changed);
        }
    }
}
