/*
 * Drives a device at one bus address over WBMsg messages, extending WDevice. RxMsg takes each
 * reply and either passes common commands to the base class or parses the reply into state read
 * through properties: firmware versions, PLL setup, antenna suggestion data and the channel
 * memory. The SendCmd_ methods build MANUFACTURING requests whose first payload byte picks a
 * subcommand; the PLL (0x03) and antenna suggestion (0x23) replies are parsed back in RxMsg.
 * ReadChMem and WriteChMem queue one request per group header and channel and set a reading or
 * writing flag. RxMsg then counts replies against the sent count to report progress and detect
 * completion.
 */
using System;
using System.Linq;
using System.Text;
using Norberio.DevComm;

namespace Norberio.Devices.MPR30Eng
{
    public class MPR30Eng : WDevice
    {
        /// <summary>
        /// Declared group count; the loops and range checks below bound groups with
        /// WDevice._grCount instead.
        /// </summary>
        public const int GR_COUNT = 40;
        /// <summary>
        /// Channels per group; bounds the channel index accepted from CHMEM_CH replies and the
        /// per-group loops in ReadChMem and WriteChMem.
        /// </summary>
        public const int CH_COUNT = 60;
        /// <summary>
        /// Exact length SendCmd_WriteNrBitMask requires of its mask, giving a 33-byte payload with
        /// the subcommand byte.
        /// </summary>
        public const int NR_EN_BIT_MASK_BYTE_SIZE = 32;

        /// <summary>
        /// The structure to hold the data that defines the AntennnaSuggestion info for the RF module
        /// </summary>
        public class AntennaSuggestionData
        {
            /// <summary>
            /// Filled from payload bytes 1–2 of a 0x23 MANUFACTURING reply.
            /// </summary>
            public ushort freq1MHz;
            public ushort freq2MHz;
            /// <summary>
            /// Each string holds exactly three characters, one per payload byte.
            /// </summary>
            public string str1;
            public string str2;
            public string str3;

            public AntennaSuggestionData(ushort freq1MHz, ushort freq2MHz, string str1, string str2, string str3)
            {
                this.freq1MHz = freq1MHz;
                this.freq2MHz = freq2MHz;
                this.str1 = str1;
                this.str2 = str2;
                this.str3 = str3;
            }
        }

        /// <summary>
        /// Versions stay 0.0.0 until an INFO_SW_VER reply with a 16-byte payload arrives.
        /// </summary>
        private System.Version _verProd = new System.Version(0, 0, 0);
        private System.Version _verMicro = new System.Version(0, 0, 0);
        private System.Version _verDspDec = new System.Version(0, 0, 0);
        private System.Version _verDspE2 = new System.Version(0, 0, 0);

        /// <summary>
        /// Null until a MANUFACTURING 0x03 reply is parsed.
        /// </summary>
        private PllSetup _pllSetup;
        /// <summary>
        /// Null until ReadChMem runs; WriteChMem and the CHMEM_CH and CHMEM_GR handlers all
        /// dereference it.
        /// </summary>
        private ChMem _chMem;

        /// <summary>
        /// Address passed with most outgoing commands; SendCmd_SwitchToDspDebugProtocol sends to
        /// address 0 instead.
        /// </summary>
        private byte _ad;
        /// <summary>
        /// Replaced by each well-formed 0x23 MANUFACTURING reply; null before the first one.
        /// </summary>
        public AntennaSuggestionData _antennaSuggestionData;

        public MPR30Eng(byte ad)
        {
            _ad = ad;
        }

        /// <summary>
        /// Hides the base RxMsg and calls it explicitly only for the commands in the first group of
        /// cases. Replies with an OK code update state and raise events; other codes go to OnError.
        /// </summary>
        public new void RxMsg(System.Object sender, MsgEventArgs e)
        {
            // A message that isn't a WBMsg gives null here, so the next access throws
            // NullReferenceException, which the catch below traces.
            WBMsg msg = e.Message as WBMsg;

            try
            {
                if (msg.ResponseCode == WBMsg.RespCode.OK)
                {
                    switch (msg.Command)
                    {
                        case (WBMsg.CMD.GR_SELECTED):
                        case (WBMsg.CMD.CH_SELECTED):
                        case (WBMsg.CMD.SCAN):
                        case (WBMsg.CMD.RF_PLL):
                        case (WBMsg.CMD.RF_PLL_LOCKED):
                        case (WBMsg.CMD.RF_RSSI):
                        case (WBMsg.CMD.RF_DC):
                        case (WBMsg.CMD.RESET):
                        case (WBMsg.CMD.SYN_ERROR):
                        case (WBMsg.CMD.ENCRYPTION):
                        case (WBMsg.CMD.AF_LEVEL):
                            base.RxMsg(sender, e);
                            break;
                        case (WBMsg.CMD.INFO_SW_VER):
                            {
                                if (msg.PayloadSize == 0)
                                {
                                    // some error
                                    break;
                                }
                                // Payload is four 4-byte blocks, each stored low part first; the
                                // fourth byte of each block is not read. Example: bytes 0..2 = 5,
                                // 2, 1 give Version(1, 2, 5). Any size other than 0 or 16 is
                                // ignored.
                                if (msg.PayloadSize == 16)
                                {
                                    _verProd = new Version(msg.Payload[2], msg.Payload[1], msg.Payload[0]);
                                    _verMicro = new Version(msg.Payload[6], msg.Payload[5], msg.Payload[4]);
                                    _verDspDec = new Version(msg.Payload[10], msg.Payload[9], msg.Payload[8]);
                                    _verDspE2 = new Version(msg.Payload[14], msg.Payload[13], msg.Payload[12]);
                                    OnDataChanged(msg);
                                }
                                break;
                            }
                        case (WBMsg.CMD.CHMEM_CH):
                            {
                                // Channel reply layout: group, channel, output byte, then the
                                // frequency decoded from offset 3. Replies of any other size are
                                // dropped.
                                if (msg.PayloadSize != 6)
                                {
                                    break;
                                }
                                int gr = msg.Payload[0];
                                int ch = msg.Payload[1];
                                byte output = msg.Payload[2];
                                int freq = ChMem.GetFreqFromMsgPayload(msg.Payload, 3, 250);
                                // Out-of-range indices are ignored without counting the reply.
                                if (gr >= 0 && gr < WDevice._grCount && ch >= 0 && ch < CH_COUNT)
                                {
                                    _chMem.Groups[gr].Channels[ch] = new ChMem.Channel(output, freq);
                                    OnChMemRead(gr, ch);
                                    if (_chMemReading)
                                    {
                                        string activityText = String.Format("Reading channels memory: GR[{0:D2}], CH[{1:D2}]", gr, ch);
                                        // Progress is the channel's position, not the reply count.
                                        // Example: gr = 2, ch = 5 gives 2 × 60 + 5 = 125 of
                                        // _grCount × 60.
                                        OnActivity(gr * CH_COUNT + ch, WDevice._grCount * CH_COUNT, activityText);
                                        _nRecRespCount++;
                                        // expected response to channel reading request?
                                        if (_nRecRespCount == _nSentCmdCount)
                                        {
                                            this._chMemReading = false;
                                            for (int g = 0; g < WDevice._grCount; g++)
                                            {
                                                // Retries any group whose header is not marked read
                                                // and any channel whose frequency is still 0. These
                                                // extra requests are not added to _nSentCmdCount.
                                                if (!_chMem.Groups[g].IsRead)
                                                {
                                                    SendCmd_ReadGrHeader(_ad, g);
                                                }
                                                for (int c = 0; c < WDevice._chCount; c++)
                                                {
                                                    if (_chMem.Groups[g].Channels[c].Freq == 0)
                                                    {
                                                        SendCmd_ReadCh(_ad, g, c);
                                                    }
                                                }
                                            }
                                            // Raised right after the retries are queued, before
                                            // their replies arrive.
                                            OnActivity(1, 1, "Channels memory read.");
                                            OnAllChMemRead();
                                        }
                                    }
                                    else if (_chMemWriting)
                                    {
                                        _nRecRespCount++;
                                        string activityText = String.Format("Writing channels memory: Gr[{0}], Ch[{1}]", gr, ch);
                                        OnActivity(_nRecRespCount, _nSentCmdCount, activityText);

                                        // During writes, each echoed channel counts toward
                                        // _nSentCmdCount, and CheckForActivityCompleted decides
                                        // whether the write is finished.
                                        CheckForActivityCompleted();
                                    }
                                }
                                break;
                            }
                        case (WBMsg.CMD.CHMEM_GR):
                            {
                                // Group header replies of 10 to 42 bytes are accepted; byte 0 is
                                // the group index and SetHeaderFromPayload reads the whole
                                // payload.
                                if (msg.PayloadSize < 10 || msg.PayloadSize > 42)
                                {
                                    break;
                                }
                                int gr = msg.Payload[0];
                                if (gr >= 0 && gr < WDevice._grCount)
                                {
                                    _chMem.Groups[gr].SetHeaderFromPayload(msg.Payload);
                                    OnGrMemRead(gr);
                                    if (_chMemReading || _chMemWriting)
                                    {
                                        // Headers count toward the same total in both modes. While
                                        // reading, the equality check in the channel branch is
                                        // skipped here, and CheckForActivityCompleted is called
                                        // instead.
                                        _nRecRespCount++;
                                        string activityText;
                                        if (_chMemReading)
                                        {
                                            activityText = "Reading ";
                                        }
                                        else
                                        {
                                            activityText = "Writing ";
                                        }
                                        activityText += String.Format("channels memory: Gr[{0}]", gr);
                                        OnActivity(_nRecRespCount, _nSentCmdCount, activityText);

                                        CheckForActivityCompleted();
                                    }
                                }
                                break;
                            }
                        case (WBMsg.CMD.MANUFACTURING):
                            {
                                if (msg.PayloadSize > 0)
                                {   
                                    switch (msg.Payload[0])
                                    {
                                        case (0x03):
                                            {
                                                // Layout matches SendCmd_WriteRfMemPll: fMin at
                                                // bytes 1–2, fMax at 3–4, xTal at 5–8, rDiv at 9–10,
                                                // read in the host byte order. Unlike the 0x23
                                                // branch, no OnDataChanged is raised.
                                                short fMin = BitConverter.ToInt16(msg.Payload, 1);
                                                short fMax = BitConverter.ToInt16(msg.Payload, 3);
                                                int xTal = BitConverter.ToInt32(msg.Payload, 5);
                                                short rDiv = BitConverter.ToInt16(msg.Payload, 9);

                                                _pllSetup = new PllSetup(fMin, fMax, xTal, rDiv);
                                                break;
                                            }
                                        case (0x23):
                                            {
                                                // Layout matches SendCmd_WriteAntennaSuggestionData:
                                                // subcommand, two 16-bit frequencies, then three
                                                // 3-byte strings. Each byte becomes one char.
                                                if (msg.PayloadSize == 14)
                                                {
                                                    var strTemp = new char[3];
                                                    var freq1MHz = BitConverter.ToUInt16(msg.Payload, 1);
                                                    var freq2MHz = BitConverter.ToUInt16(msg.Payload, 3);

                                                    strTemp[0] = (char)msg.Payload[5];
                                                    strTemp[1] = (char)msg.Payload[6];
                                                    strTemp[2] = (char)msg.Payload[7];
                                                    string str1 = new string(strTemp);

                                                    strTemp[0] = (char)msg.Payload[8];
                                                    strTemp[1] = (char)msg.Payload[9];
                                                    strTemp[2] = (char)msg.Payload[10];
                                                    string str2 = new string(strTemp);

                                                    strTemp[0] = (char)msg.Payload[11];
                                                    strTemp[1] = (char)msg.Payload[12];
                                                    strTemp[2] = (char)msg.Payload[13];
                                                    string str3 = new string(strTemp);

                                                    _antennaSuggestionData = new AntennaSuggestionData(freq1MHz, freq2MHz, str1, str2, str3);
                                                    OnDataChanged(msg);
                                                }
                                                else
                                                {
                                                    // A wrong-sized reply is reported as an incorrect
                                                    // response for subcommand 0x23 and leaves the
                                                    // previous data in place.
                                                    OnError(WBMsg.CMD.MANUFACTURING, 0x23, WBMsg.RespCode.COMMAND_RESPONSE_INCORRECT);
                                                }
                                                break;
                                            }
                                        default:
                                            {
                                                // unknown manufacturing command
                                                break;
                                            }
                                    }
                                }
                                break;
                            }
                    }
                }
                else
                {
                    switch (msg.Command)
                    {
                        case (WBMsg.CMD.NOT_READY):
                        case (WBMsg.CMD.BUSY):
                        case (WBMsg.CMD.MANUFACTURING):
                            {
                                // For MANUFACTURING, byte 0 is the subcommand, so the error names
                                // which request failed.
                                OnError(msg.Command, msg.Payload[0], msg.ResponseCode);
                                break;
                            }
                        // Error replies for a channel are dropped without incrementing
                        // _nRecRespCount.
                        case (WBMsg.CMD.CHMEM_CH):
                            {
                                // not reponse at all, the not active channels returns nothing
                                break;
                            }
                        default:
                            {
                                OnError(msg.Command, msg.ResponseCode);
                                break;
                            }
                    }
                }
            }
            catch (SystemException ex)
            {
                // Only SystemException is caught, including exceptions thrown by handlers of the
                // events raised above; the message is traced and the reply is otherwise lost.
                System.Diagnostics.Trace.WriteLine("Exception on MPR30-ENG.RxMsg: " + ex.Message);
            }
        }

        public void SendCmd_DebugCalAdcVBat(float value)
        {
            byte[] payload = new byte[3];
            // Scales to thousandths and rounds. Example: 3.3 gives 3300 (0x0CE4), sent as 0xE4
            // then 0x0C on a little-endian host.
            short dcTicks = (short)Math.Round(value * 1000.0f, 0);

            payload[0] = 0x22;
            byte[] buffer = BitConverter.GetBytes(dcTicks);
            payload[1] = buffer[0];
            payload[2] = buffer[1];

            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, _ad, payload));
        }

        public void SendCmd_WriteRfMemPll(PllSetup pllSetup)
        {
            // Eleven bytes: subcommand 0x03, then the same field offsets RxMsg reads back. Only
            // the first two bytes of each BitConverter result are copied, or four for xTal.
            byte[] payload = new byte[11];

            payload[0] = 0x03;
            byte[] pllBytes = BitConverter.GetBytes(pllSetup.MinFreq);
            payload[1] = pllBytes[0];
            payload[2] = pllBytes[1];
            pllBytes = BitConverter.GetBytes(pllSetup.MaxFreq);
            payload[3] = pllBytes[0];
            payload[4] = pllBytes[1];
            pllBytes = BitConverter.GetBytes(pllSetup.xTal);
            payload[5] = pllBytes[0];
            payload[6] = pllBytes[1];
            payload[7] = pllBytes[2];
            payload[8] = pllBytes[3];
            pllBytes = BitConverter.GetBytes(pllSetup.RDiv);
            payload[9] = pllBytes[0];
            payload[10] = pllBytes[1];

            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, _ad, payload));
        }

        /// <summary>
        /// The reply is parsed in RxMsg and becomes visible through PllSetup.
        /// </summary>
        public void SendCmd_ReadRfMemPll()
        {
            byte[] payload = new byte[1];

            payload[0] = 0x03;

            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, _ad, payload));
        }

        public void SendCmd_SwitchToDspDebugProtocol()
        {
            byte[] payload = new byte[1];

            payload[0] = 0x14;

            // Sent to address 0 rather than _ad.
            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, 0, payload));
        }

        public void SendCmd_WriteDebugSerial(string serial)
        {
            byte[] payload = new byte[17];

            payload[0] = 0x01;
            // The serial is cut to 16 characters and padded with spaces (0x20). Example: "AB12"
            // gives 4 bytes then 12 spaces. Each char is cast to a byte, so only its low 8 bits
            // are sent.
            int serialLen = Math.Min(16, serial.Length);
            int i;
            for (i = 0; i < serialLen; i++)
            {
                payload[1 + i] = (byte)serial[i];
            }
            for (; i < 16; i++)
            {
                payload[1 + i] = 0x20;
            }
            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, _ad, payload));
        }

        public void SendCmd_WriteNrBitMask(byte[] mask)
        {
            byte[] payload = new byte[1 + NR_EN_BIT_MASK_BYTE_SIZE];
            int i;

            // Any length other than 32 bytes throws before anything is sent.
            if (mask.Length != NR_EN_BIT_MASK_BYTE_SIZE)
            {
                throw (new Exception("Invalid nr enable bit mask array lenght."));
            }

            payload[0] = 0x0B;
            for (i = 0; i < NR_EN_BIT_MASK_BYTE_SIZE; i++)
            {
                payload[1 + i] = mask[i];
            }
            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, _ad, payload));
        }

        /// <summary>
        /// The reply fills _antennaSuggestionData in RxMsg and raises OnDataChanged.
        /// </summary>
        public void SendCmd_ReadAntennaSuggestionData()
        {
            byte[] payload = new byte[1];

            payload[0] = 0x23;

            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, _ad, payload));
        }

        /// <summary>
        /// Frequencies must fit in 16 bits. Each string needs at least three characters, or
        /// indexing throws; characters after the third are not sent.
        /// </summary>
        public void SendCmd_WriteAntennaSuggestionData(int freq1MHz, int freq2MHz, string str1, string str2, string str3)
        {
            byte[] payload = new byte[14];

            payload[0] = 0x23;

            byte[] tempBytes = BitConverter.GetBytes((ushort)freq1MHz);
            payload[1] = tempBytes[0];
            payload[2] = tempBytes[1];
            tempBytes = BitConverter.GetBytes((ushort)freq2MHz);
            payload[3] = tempBytes[0];
            payload[4] = tempBytes[1];

            payload[5] = (byte)str1[0];
            payload[6] = (byte)str1[1];
            payload[7] = (byte)str1[2];
            payload[8] = (byte)str2[0];
            payload[9] = (byte)str2[1];
            payload[10] = (byte)str2[2];
            payload[11] = (byte)str3[0];
            payload[12] = (byte)str3[1];
            payload[13] = (byte)str3[2];

            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, _ad, payload));
        }

        public void SendCmd_ResetE2Error()
        {
            byte[] payload = new byte[1];

            payload[0] = 0x24;

            Send(WBMsg.Create(WBMsg.CMD.MANUFACTURING, _ad, payload));
        }

        /// <summary>
        /// Starts a full read into a new ChMem, so references taken earlier from the ChMem property
        /// keep the old contents. Each group queues one header and 60 channel requests; with 40
        /// groups that is 40 × 61 = 2440 sent commands. Progress is reported over channels only, 40
        /// × 60.
        /// </summary>
        public void ReadChMem()
        {
            if (_chMem != null)
            {
                _chMem = null;
            }

            _chMem = new ChMem(WDevice._grCount, WDevice._chCount);

            _nSentCmdCount = 0;
            _nRecRespCount = 0;
            for (int gr = 0; gr < WDevice._grCount; ++gr)
            {
                SendCmd_ReadGrHeader(_ad, gr);
                _nSentCmdCount++;
                for (int ch = 0; ch < CH_COUNT; ch++)
                {
                    SendCmd_ReadCh(_ad, gr, ch);
                    _nSentCmdCount++;
                }
            }
            // Set after queuing, so replies handled before this point are not counted.
            this._chMemReading = true;
            OnActivity(0, WDevice._grCount * CH_COUNT, "Reading channels memory...");
        }

        /// <summary>
        /// Writes back every header and channel held in _chMem. ReadChMem must have run first, or
        /// _chMem is null and this throws. The device's echoed CHMEM_GR and CHMEM_CH replies drive
        /// the progress count in RxMsg.
        /// </summary>
        public void WriteChMem()
        {
            // Counters are reset before sending so the completion check in RxMsg compares only
            // this write's commands and echoes.
            _nSentCmdCount = 0;
            _nRecRespCount = 0;
            for (int gr = 0; gr < WDevice._grCount; ++gr)
            {
                SendCmd_WriteGrHeader(_ad, gr, _chMem.Groups[gr].Header);
                _nSentCmdCount++;
                for (int ch = 0; ch < CH_COUNT; ch++)
                {
                    SendCmd_WriteCh(_ad, gr, ch, _chMem.Groups[gr].Channels[ch]);
                    _nSentCmdCount++;
                }
            }
            // The writing flag is set only after all requests are queued, so echoes handled
            // before this point are not counted.
            this._chMemWriting = true;
            OnActivity(0, _nSentCmdCount, "Writing channels memory...");
        }

        public System.Version ProdVersion
        {
            get { return _verProd; }
        }

        public System.Version MicroVersion
        {
            get { return _verMicro; }
        }

        public System.Version DspDecVersion
        {
            get { return _verDspDec; }
        }

        public System.Version DspE2Version
        {
            get { return _verDspE2; }
        }

        /// <summary>
        /// Null until a 0x03 MANUFACTURING reply has been parsed.
        /// </summary>
        public PllSetup PllSetup
        {
            get { return _pllSetup; }
        }

        /// <summary>
        /// Null until ReadChMem first runs.
        /// </summary>
        public ChMem ChMem
        {
            get { return _chMem; }
        }
    }   
}
