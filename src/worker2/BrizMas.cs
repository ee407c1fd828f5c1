/*
 * Holds one raw frame: a number byte, a high time byte and ten 16-bit words. It prints the frame
 * either as plain hex or with the 24-bit time multiplied by TimeSetting.Scale.
 */
namespace worker2 {
    public class BrizMas
    {
        public byte Num = 0;
        public byte THi = 0;
        public ushort[] Data = new ushort[10];

        public override string ToString()
        {
            var retVal = string.Format("Num: {0:D3} THi: {1:X2}", Num, THi);
            for (var i = 0; i < Data.Length; i++) {
                retVal += " " + Data[i].ToString("X4");
            }
            return retVal;
        }

        public string ToHEXString() {
            var buff = "";
            // Numbers 242 and 243 get no time value, but the empty string is still padded to ten
            // spaces so the columns stay aligned.
            if (Num != 242 && Num != 243) {
                buff = ((long)((THi << 16) + Data[0]) * TimeSetting.Scale).ToString("F3");
            }
            var retVal = string.Format("№{0:D3} {1} {2:X4}", Num, buff.PadLeft(10, ' '), (ushort)((Num << 8) + THi));
            for (var i = 0; i < Data.Length; i++) {
                retVal += " " + Data[i].ToString("X4");
            }
            return retVal;
        }
    }
}
