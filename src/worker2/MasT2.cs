/*
 * Record built from a BrizMas frame with the same 32-bit time as MasT1, eight data words, and the
 * frame's last word kept as the check value DKS that DKSOk verifies.
 */
using System;

namespace worker2
{
    public class MasT2
    {
        public byte Num = 0;
        public uint Time = 0;
        public ushort[] Data = new ushort[8];
        public ushort DKS = 0;
        /// <summary>
        /// Cached check state: 2 means not computed yet, 1 means passed and 0 means failed. It is
        /// set on the first read of DKSOk, so later field changes are never rechecked.
        /// </summary>
        private byte dksOk = 2;
        public bool DKSOk
        {
            get
            {
                if (dksOk == 2)
                {
                    // The ushort sum wraps modulo 65536. It adds the word with Num in the high
                    // byte and the high half of Time, then the low time word, the eight data words
                    // and DKS, and it passes only when the total is 0x5555.
                    ushort sum = 0;
                    sum += (ushort)((Num << 8) + ((Time >> 16) & 0xFFFF));
                    sum += (ushort)(Time & 0xFFFF);
                    for (int i = 0; i < Data.Length; i++)
                    {
                        sum += Data[i];
                    }
                    sum += DKS;
                    dksOk = (byte)((0x5555 == (sum & 0xFFFF)) ? 1 : 0);
                }
                return dksOk == 1;
            }
        }

        public MasT2() { }
        public MasT2(BrizMas m)
        {
            Num = m.Num;
            Time = ((UInt32)m.THi << 16) + m.Data[0];
            for (Int32 i = 0; i < Data.Length; i++)
            {
                Data[i] = m.Data[i + 1];
            }
            DKS = m.Data[9];
        }

        public override string ToString()
        {
            string retVal = string.Format("№{0:D3} {1:F3}", Num, (Double)Time * TimeSetting.Scale);
            for (Int32 i = 0; i < Data.Length; i++)
            {
                retVal += " " + Data[i].ToString("X4");
            }
            retVal += string.Format(" ДКС: {0:X4}", DKS);
            return retVal;
        }
    }
}
