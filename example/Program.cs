// Runs each job of the library once against the receiver stand-in of stubs/.
using System;
using System.Linq;
using System.Text;
using Norberio.DevComm;
using Norberio.Devices.MPR30Eng;
using Norberio.Stubs;

// The receiver answers only requests whose address equals its own or is 0, so both sides take the
// same address.
const byte ad = 5;
var dev = new MPR30Eng(ad);
var receiver = new ReceiverStandIn(ad);
dev.TxMsg += receiver.RxMsg;
// Requests wait in the receiver's queue until Process is called; replies go straight back into the
// device's RxMsg.
receiver.TxMsg += dev.RxMsg;
dev.Error += (cmd, code, respCode) => Console.WriteLine($"Error: {cmd} 0x{code:X2} {respCode}");
// The end of a transfer is reported as 1 of 1.
dev.Activity += (done, total, text) => { if (total == 1) Console.WriteLine(text); };

// Sixteen bytes, four per version; as DeviceTests checks, the bytes 3, 2, 1, 0 read as version
// 1.2.3.
receiver.Versions = new byte[] { 3, 2, 1, 0, 0, 1, 2, 0, 7, 0, 1, 0, 2, 0, 1, 0 };
dev.Send(WBMsg.Create(WBMsg.CMD.INFO_SW_VER, ad, new byte[0]));
receiver.Process();
Console.WriteLine($"Versions: product {dev.ProdVersion}, micro {dev.MicroVersion}, DSP dec {dev.DspDecVersion}, DSP E2 {dev.DspE2Version}");

// The write is queued before the read, so the read's reply carries the PLL bytes that were just
// kept.
dev.SendCmd_WriteRfMemPll(new PllSetup(470, 790, 16000000, 40));
dev.SendCmd_ReadRfMemPll();
receiver.Process();
Console.WriteLine($"PLL: {dev.PllSetup.MinFreq}-{dev.PllSetup.MaxFreq} MHz, crystal {dev.PllSetup.xTal}, R divider {dev.PllSetup.RDiv}");

dev.SendCmd_WriteAntennaSuggestionData(470, 608, "UHF", "ANT", "TV5");
dev.SendCmd_ReadAntennaSuggestionData();
receiver.Process();
var antenna = dev._antennaSuggestionData;
Console.WriteLine($"Antenna suggestion: {antenna.freq1MHz}-{antenna.freq2MHz} MHz, {antenna.str1} {antenna.str2} {antenna.str3}");

dev.SendCmd_WriteDebugSerial("SN-0042");
dev.SendCmd_WriteNrBitMask(Enumerable.Repeat((byte)0xFF, MPR30Eng.NR_EN_BIT_MASK_BYTE_SIZE).ToArray());
dev.SendCmd_DebugCalAdcVBat(3.3f);
dev.SendCmd_ResetE2Error();
// As DeviceTests checks, this request goes to address 0, which the receiver also answers.
dev.SendCmd_SwitchToDspDebugProtocol();
receiver.Process();
// 3.3f goes out as 3300 mV, so VBat prints 3300.
Console.WriteLine($"Kept: serial '{Encoding.ASCII.GetString(receiver.Serial)}', NR mask {BitConverter.ToString(receiver.NrMask)}, VBat {BitConverter.ToInt16(receiver.VBat, 0)} mV");

// Channel 0 of group 0 at 470 MHz: 1,880,000 steps of 250 Hz.
receiver.Channels[0][0] = new byte[] { 1, 0xC0, 0xAF, 0x1C };
dev.ReadChMem();
// Process keeps answering until the queue is empty, so channels asked again during the read are
// answered in this same call.
receiver.Process();
Console.WriteLine($"Group 0, channel 0: output {dev.ChMem.Groups[0].Channels[0].Output}, {dev.ChMem.Groups[0].Channels[0].Freq} Hz");

dev.ChMem.Groups[0].Channels[1] = new ChMem.Channel(2, 480000000);
dev.WriteChMem();
receiver.Process();
dev.ReadChMem();
receiver.Process();
Console.WriteLine($"Group 0, channel 1 written and read again: output {dev.ChMem.Groups[0].Channels[1].Output}, {dev.ChMem.Groups[0].Channels[1].Freq} Hz");
