using System;
using System.Linq;

namespace Norberio.DevComm
{
    /// <summary>
    /// The image of a device's channel memory: a header and a list of channels for each group.
    /// </summary>
    public class ChMem
    {
        public struct Channel
        {
            public byte Output;
            public int Freq;

            public Channel(byte output, int freq)
            {
                this.Output = output;
                this.Freq = freq;
            }
        }

        public class Group
        {
            public Channel[] Channels;
            public bool IsRead;
            public byte[] Header;

            public Group(int chCount)
            {
                Channels = new Channel[chCount];
            }

            public void SetHeaderFromPayload(byte[] payload)
            {
                // The first payload byte is the group number; the rest is the header.
                Header = payload.Skip(1).ToArray();
                IsRead = true;
            }
        }

        public Group[] Groups;

        public ChMem(int grCount, int chCount)
        {
            Groups = new Group[grCount];
            for (int gr = 0; gr < grCount; gr++)
            {
                Groups[gr] = new Group(chCount);
            }
        }

        public static int GetFreqFromMsgPayload(byte[] payload, int offset, int step)
        {
            // Three bytes, lowest first, count the steps.
            int steps = payload[offset] | (payload[offset + 1] << 8) | (payload[offset + 2] << 16);
            return steps * step;
        }
    }
}
