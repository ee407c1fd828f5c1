/*
 * Reads a KDR telemetry file as fixed 512-byte frames and formats them as text. The TelemetriaKDR
 * constructor reads the whole file at once into Kadrs. Each KDRFrame holds a number, a time and
 * seven MCI blocks, and each block has a type word, 31 data words and a check word. ToString walks
 * that array in the same nesting order.
 */
using System;
using System.Text;
using System.IO;

namespace worker2
{
    public class TelemetriaKDR
    {
        public KDRFrame[] Kadrs;

        private KDRFrame frame = new KDRFrame();

        /// <summary>
        /// 512 байт
        /// </summary>
        /// <param name="KDRFileName">Имя файла кдр</param>
        public TelemetriaKDR(string KDRFileName)
        {
            FileInfo infa = new FileInfo(KDRFileName);
            // Integer division drops a trailing partial frame: a 1100-byte file gives 2 frames and
            // its last 76 bytes are never read, while a file under 512 bytes gives an empty array.
            Kadrs = new KDRFrame[infa.Length / 512];
            {
                // BinaryReader reads little-endian. Each frame takes 4+4 header bytes, 7 × (2 +
                // 31×2 + 2) = 462 MCI bytes and 42 separator bytes, 512 in all, so the field order
                // here must match the file exactly.
                using (BinaryReader br = new BinaryReader(infa.OpenRead()))
                {
                    for (int ii = 0; ii < Kadrs.Length; ii++)
                    {
                        Kadrs[ii] = new KDRFrame();

                        Kadrs[ii].NumKdr = br.ReadUInt32();
                        Kadrs[ii].TimeKdr = br.ReadUInt32();
                        for (int jj = 0; jj < Kadrs[ii].MCIs.Length; jj++)
                        {
                            Kadrs[ii].MCIs[jj].TypeMas = br.ReadUInt16();
                            for (int kk = 0; kk < Kadrs[ii].MCIs[jj].SD.Length; kk++)
                            {
                                Kadrs[ii].MCIs[jj].SD[kk] = br.ReadUInt16();
                            }
                            Kadrs[ii].MCIs[jj].DKS = br.ReadUInt16();
                        }
                        //разделитель
                        for (int kk = 0; kk < 21; kk++)
                        {
                            // Discards the 21 separator words (42 bytes) that pad each frame to
                            // 512 bytes, so the next read starts on a frame boundary.
                            br.ReadUInt16();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// TimeKdr is taken as seconds since this epoch: a value of 86400 prints as 2 January 2000.
        /// </summary>
        private static DateTime Y2000 = new DateTime(2000, 1, 1, 0, 0, 0);

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            for (int ii = 0; ii < Kadrs.Length; ii++)
            {
                sb.Append(string.Format("Кадр №{0} ({1:X8} - {2})\n", Kadrs[ii].NumKdr, Kadrs[ii].TimeKdr, Y2000.AddSeconds(Kadrs[ii].TimeKdr)));
                for (int jj = 0; jj < Kadrs[ii].MCIs.Length; jj++)
                {
                    // MCI blocks are numbered from 1 in the text, though they are stored from
                    // index 0.
                    sb.Append(string.Format("\tМЦИ: {0} тип {1:X4} ДКС {2:X4}\t", jj + 1, Kadrs[ii].MCIs[jj].TypeMas, Kadrs[ii].MCIs[jj].DKS));
                    for (int kk = 0; kk < Kadrs[ii].MCIs[jj].SD.Length; kk++)
                    {
                        sb.Append(string.Format("\t{0:X4} ", Kadrs[ii].MCIs[jj].SD[kk]));
                    }
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

    }

    public class KDRFrame
    {
        public uint NumKdr;
        public uint TimeKdr;

        /// <summary>
        /// The reader takes its loop bound from this length, while the frame count still divides
        /// the file size by 512, so the two must agree.
        /// </summary>
        public MCI[] MCIs = new MCI[7];


        public KDRFrame()
        {
            for (int ii = 0; ii < MCIs.Length; ii++)
            {
                MCIs[ii] = new MCI();
            }
        }

    }

    public class MCI
    {
        public ushort TypeMas;
        public ushort[] SD = new ushort[31];
        public ushort DKS;

        public MCI()
        {
            for (int ii = 0; ii < SD.Length; ii++)
            {
                SD[ii] = 0;
            }
        }

        public override string ToString()
        {
            // Formats 32 four-digit hex fields: the 31 SD words followed by DKS.
            return string.Format("{0:X4} {1:X4} {2:X4} {3:X4} {4:X4} {5:X4} {6:X4} {7:X4} {8:X4} {9:X4} {10:X4} {11:X4} {12:X4} {13:X4} {14:X4} {15:X4} {16:X4} {17:X4} {18:X4} {19:X4} {20:X4} {21:X4} {22:X4} {23:X4} {24:X4} {25:X4} {26:X4} {27:X4} {28:X4} {29:X4} {30:X4} {31:X4}",
            SD[0], SD[1], SD[2], SD[3], SD[4], SD[5], SD[6], SD[7], SD[8], SD[9], SD[10], SD[11], SD[12], SD[13], SD[14], SD[15], SD[16],
            SD[17], SD[18], SD[19], SD[20], SD[21], SD[22], SD[23], SD[24], SD[25], SD[26], SD[27], SD[28], SD[29], SD[30], DKS);
        }
    }

}
