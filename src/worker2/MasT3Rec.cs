/*
 * Single-value record holding a number, a 32-bit raw time and one data word; its text form shows
 * the time multiplied by TimeSetting.Scale.
 */
using System;

namespace worker2
{
    public class MasT3Rec
    {
        public byte Num = 0;
        public uint Time = 0;
        public ushort Data = 0;

        public MasT3Rec() { }
        public MasT3Rec(byte num, UInt32 time, ushort data)
        {
            Num = num;
            Time = time;
            Data = data;
        }
        

        public override string ToString()
        {
            string retVal = string.Format("№{0:D3} {1:F3} {2:X4}", Num, (Double)Time * TimeSetting.Scale, Data);
            return retVal;
        }
    }
}
