/*
 * A fixed 24-byte record holding three doubles in the order Time, SBLID, Value. The reader
 * constructor and ToArr use the same low-byte-first layout, so bytes written by ToArr read back
 * into the same values. Records sort by Time and then SBLID, and Value plays no part in that
 * order.
 */
using System;
using System.IO;

namespace worker2
{
    public class MyRecord : IComparable<MyRecord>
    {
        /// <summary>
        /// Размер записи в байтаx
        /// </summary>
        public const int ELEM_SIZE = 24;

        /// <summary>
        /// Время (первое обязательное поле)
        /// </summary>
        public double Time;

        /// <summary>
        /// Номер (ССБЛ - второе обязательное поле)
        /// </summary>
        public double SBLID;

        /// <summary>
        /// Значение (дополнительное обязательное поле)
        /// </summary>
        public double Value;

        /// <summary>
        /// Конструктор (случайная запись)
        /// </summary>
        /// <param name="R">Генератор случайных чисел</param>
        public MyRecord(Random R)
        {
            // Time and Value fall in [0, 1); SBLID is a non-negative int stored as a double, so it
            // is always a whole number.
            Time = R.NextDouble();
            SBLID = R.Next();
            Value = R.NextDouble();
        }

        /// <summary>
        /// Reads exactly 24 bytes from the reader's current position and advances it. If fewer
        /// bytes remain, ReadDouble throws.
        /// </summary>
        public MyRecord(ref BinaryReader br)
        {
            Time = br.ReadDouble();
            SBLID = br.ReadDouble();
            Value = br.ReadDouble();
        }

        public byte[] ToArr()
        {
            byte[] byteArray = new byte[ELEM_SIZE];

            unsafe
            {
                // The cast keeps the IEEE 754 bit pattern unchanged, and bytes are taken lowest
                // first whatever the machine's byte order. For example, 1.0 has bits
                // 0x3FF0000000000000, which gives bytes 0–5 = 0, byte 6 = 0xF0 and byte 7 = 0x3F.
                ulong d = (ulong)BitConverter.DoubleToInt64Bits(this.Time);

                byteArray[0] = (byte)((d & 0x00000000000000FF));
                byteArray[1] = (byte)((d & 0x000000000000FF00) >> 8);
                byteArray[2] = (byte)((d & 0x0000000000FF0000) >> 16);
                byteArray[3] = (byte)((d & 0x00000000FF000000) >> 24);
                byteArray[4] = (byte)((d & 0x000000FF00000000) >> 32);
                byteArray[5] = (byte)((d & 0x0000FF0000000000) >> 40);
                byteArray[6] = (byte)((d & 0x00FF000000000000) >> 48);
                byteArray[7] = (byte)((d & 0xFF00000000000000) >> 56);

                // SBLID fills bytes 8–15 and Value fills bytes 16–23, the same order the reader
                // constructor reads them.
                d = (ulong)BitConverter.DoubleToInt64Bits(this.SBLID);

                byteArray[8] = (byte)((d & 0x00000000000000FF));
                byteArray[9] = (byte)((d & 0x000000000000FF00) >> 8);
                byteArray[10] = (byte)((d & 0x0000000000FF0000) >> 16);
                byteArray[11] = (byte)((d & 0x00000000FF000000) >> 24);
                byteArray[12] = (byte)((d & 0x000000FF00000000) >> 32);
                byteArray[13] = (byte)((d & 0x0000FF0000000000) >> 40);
                byteArray[14] = (byte)((d & 0x00FF000000000000) >> 48);
                byteArray[15] = (byte)((d & 0xFF00000000000000) >> 56);

                d = (ulong)BitConverter.DoubleToInt64Bits(this.Value);

                byteArray[16] = (byte)((d & 0x00000000000000FF));
                byteArray[17] = (byte)((d & 0x000000000000FF00) >> 8);
                byteArray[18] = (byte)((d & 0x0000000000FF0000) >> 16);
                byteArray[19] = (byte)((d & 0x00000000FF000000) >> 24);
                byteArray[20] = (byte)((d & 0x000000FF00000000) >> 32);
                byteArray[21] = (byte)((d & 0x0000FF0000000000) >> 40);
                byteArray[22] = (byte)((d & 0x00FF000000000000) >> 48);
                byteArray[23] = (byte)((d & 0xFF00000000000000) >> 56);
            }

            return byteArray;
        }

        /// <summary>
        /// True only for a strictly earlier Time, or an equal Time with a smaller SBLID. For
        /// example, (T=1, N=5) against (T=1, N=7) is true, the reverse is false, and equal records
        /// give false. A null argument also gives false.
        /// </summary>
        public bool IsLesser(MyRecord b)
        {
            if (b == null) return false;
            if (this.Time < b.Time) return true;
            if (this.Time == b.Time && this.SBLID < b.SBLID) return true;
            return false;
        }

        public override string ToString()
        {
            // Each field is printed with 20 decimal places, and the fields are separated by tabs.
            return String.Format("T={0:F20}\tN={1:F20}\tV={2:F20}", Time, SBLID, Value);
        }

        /// <summary>
        /// This explicit implementation is what List.Sort() uses through the default comparer.
        /// Records with the same Time and SBLID compare as 0 whatever their Value, and since that
        /// sort is unstable, their relative order is not kept.
        /// </summary>
        int IComparable<MyRecord>.CompareTo(MyRecord obj)
        {
            if (this.Time > obj.Time) return 1;
            if (this.Time < obj.Time) return -1;
            if (this.SBLID > obj.SBLID) return 1;
            if (this.SBLID < obj.SBLID) return -1;
            return 0;
        }
    }
}
