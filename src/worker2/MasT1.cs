/*
 * Record built from a BrizMas frame: the high time byte and the first data word join into a 32-bit
 * time, and the other nine words become the data.
 */
using System;

namespace worker2
{
    public class MasT1
    {
        public byte Num = 0;
        public uint Time = 0;
        public ushort[] Data = new ushort[9];

        public MasT1() { }
        public MasT1(BrizMas m)
        {
            Num = m.Num;
            // For THi 0x01 and Data[0] 0x0002 this gives Time 0x00010002.
            Time = ((UInt32)m.THi << 16) + m.Data[0];
            for (Int32 i = 0; i < Data.Length; i++)
            {
                Data[i] = m.Data[i + 1];
            }
        }

        public override string ToString()
        {
            string retVal = string.Format("№{0:D3} {1:F3}", Num, (Double)Time * TimeSetting.Scale);
            for (Int32 i = 0; i < Data.Length; i++)
            {
                retVal += " " + Data[i].ToString("X4");
            }
            return retVal;
        }
    }
}
