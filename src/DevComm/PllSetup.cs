using System;

namespace Norberio.DevComm
{
    /// <summary>
    /// The PLL setup of the RF module: frequency range, crystal and R divider.
    /// </summary>
    public class PllSetup
    {
        public short MinFreq;
        public short MaxFreq;
        public int xTal;
        public short RDiv;

        public PllSetup(short minFreq, short maxFreq, int xTal, short rDiv)
        {
            this.MinFreq = minFreq;
            this.MaxFreq = maxFreq;
            this.xTal = xTal;
            this.RDiv = rDiv;
        }
    }
}
