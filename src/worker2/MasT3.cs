/*
 * Holds one BRIZ array of two number bytes, three records and a check word, built from a raw
 * BrizMas, with a cached checksum test.
 */
using System.Windows.Forms;

namespace worker2
{
    // определение структуры массива БРИЗ 
    public class MasT3
    {
        public byte Num;
        public byte Num2;

        public MasT3Rec[] Data = new MasT3Rec[3];

        public ushort DKS;

        // 0=нет 1=да 2=не проверялась
        private byte dksOk = 2;
        public bool DKSOk
        {
            get
            {
                // The result is computed once and stored in dksOk, so fields changed after the
                // first read are not checked again.
                if (dksOk == 2)
                {
                    // Every term is a 16-bit word and the sum wraps modulo 65536. The array counts
                    // as valid when all its words, DKS included, add up to 0x5555.
                    ushort sd32 = 0;

                    sd32 += (ushort)((Num << 8) + (Num2));

                    for (int jj = 0; jj < Data.Length; jj++)
                    {
                        sd32 += (ushort)((Data[jj].Num << 8) + (Data[jj].Time >> 16));
                        sd32 += (ushort)(Data[jj].Time & 0xffff);
                        sd32 += Data[jj].Data;
                    }
                    sd32 += DKS;

                    dksOk = (byte)((0x5555 == ((sd32) & 0xffff)) ? 1 : 0);
                }
                return dksOk == 1;
            }
        }

        public MasT3()
        {

        }

        public MasT3(BrizMas m)
        {
            Num = m.Num;
            Num2 = m.THi;
            for (int ii = 0; ii < Data.Length; ii++) 
            {
                // Each record spans three raw words. The high byte of the first is the number, its
                // low byte plus the second word form a 24-bit time, and the third is the data:
                // 0x0512, 0x3456 give number 5 and time 0x123456.
                byte num=(byte)(m.Data[ii*3] >> 8);
                byte timeHi = (byte)(m.Data[ii * 3] & 0xff);
                ushort timeLo = (m.Data[ii * 3+1]);

                uint time = ((uint)timeHi << 16) + timeLo;

                ushort dat =m.Data[ii*3+2];
                Data[ii] = new MasT3Rec(num, time, dat);
            }
            DKS = m.Data[9];
        }

        public override string ToString()
        {
            string ret = string.Format("№{0:D3} №2: {1:D3} ДКС: {2:X4}",Num,Num2,DKS);
            for (int ii = 0; ii < Data.Length; ii++)
            {
                ret+="\n\t"+ Data[ii];
            }

            return ret;
        }
    }
}
