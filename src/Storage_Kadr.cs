/*
 * Decodes one fixed-size binary record. The constructor reads a seconds/microseconds timestamp, a
 * 16-bit status word and 36 16-bit words from a byte array, and the properties unpack bit fields
 * from them. The SCC field of the status word selects a format number. That number decides which
 * buffer slot MKO_OS returns and where GetData starts copying data words. The word count comes
 * from DozuBuff[0], where 0 means 32. KadrTime combines both timestamp parts, and UpdateForAMK
 * shifts the seconds part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class Storage_Kadr
{
    public uint MessTime_Sec;
    public uint MessTime_Mks;

    public ushort StatusWord;

    /// <summary>
    /// Each getter takes a single bit or a field from StatusWord, so 0x8C05 gives Bus 1, ME 0, SCC
    /// 3 and ERR 5.
    /// </summary>
    public int Bus { get { return (StatusWord >> 15) & 0x1; } }
    public int ME { get { return (StatusWord >> 14) & 0x1; } }
    public int SCC { get { return (StatusWord >> 10) & 0x0F; } }
    public int K1 { get { return (StatusWord >> 9) & 0x1; } }
    public int K2 { get { return (StatusWord >> 8) & 0x1; } }

    public int G1 { get { return (StatusWord >> 5) & 0x1; } }
    public int G2 { get { return (StatusWord >> 4) & 0x1; } }
    public int IB { get { return (StatusWord >> 3) & 0x1; } }
    public int ERR { get { return (StatusWord & 0x07) ; } }

    /// <summary>
    /// Maps SCC to format numbers 1 to 10 in a non-sequential order (SCC 4 gives 6, SCC 5 gives 5).
    /// The SCC values 6, 7, 9 and 13 to 15 give -1.
    /// </summary>
    public int MKO_Format
    {
        get
        {
            switch (SCC)
            {
                case 0x00: return 1;
                case 0x01: return 2;
                case 0x02: return 3;
                case 0x03: return 4;
                case 0x05: return 5;
                case 0x04: return 6;
                case 0x08: return 7;
                case 0x0A: return 8;
                case 0x0B: return 9;
                case 0x0C: return 10;

                default: return -1;
            }
        }
    }

    public string StatusWord_Str
    {
        get
        {
            // When ME is clear, only the bus, the flag and the format are shown. Otherwise the ERR
            // text and any K1, K2, G1 or G2 notes are added in parentheses.
            if (ME == 0) return string.Format("Шина: {0} Ошибка: {1} Формат:{2,2}", Bus, ME, MKO_Format);

            string s = "Неизвестная ошибка";
            switch(ERR)
            {
                case 0x00: s = "Обмен завершен без ошибок"; break;
                case 0x01: s = "Ошибка четности или ошибка манчестерского кода"; break;
                case 0x02: s = "Неверная пауза перед ответным словом (отсутствует ответное слово)"; break;
                case 0x03: s = "Нарушена непрерывность сообщения (отсутствуют слова данных)"; break;
                case 0x04: s = "Число информационных слов больше заданного"; break;
                case 0x05: s = "Неверный адрес ОУ в ОС"; break;
                case 0x06: s = "Ошибка типа синхроимпульса"; break;
                case 0x07: s = "Комбинация нескольких ошибок"; break;
            }

            if (K1 > 0) s += " Ошибка в первом КС";
            if (K2 > 0) s += " Ошибка во втором КС";
            if (G1 > 0) s += " Генерация в основной ЛПИ";
            if (G2 > 0) s += " Генерация в резервной ЛПИ";

            return string.Format("Шина: {0} Ошибка: {1}({2}) Формат:{3,2}", Bus, ME, s, MKO_Format);

        }
    }

    /// <summary>
    /// Always 36 words, filled by the constructor, and the index-based getters below rely on this
    /// length.
    /// </summary>
    public ushort[] DozuBuff = new ushort[36];

    /// <summary>
    /// These are fields of the first word, taken from bits 11-15, bit 10, bits 5-9 and bits 0-4.
    /// For example, 0x0822 gives Abonent 1, Peredacha 0, Podadres 1 and SDCount 2.
    /// </summary>
    public int Abonent { get { return (DozuBuff[0] >> 11) & 31; }  }
    public int Peredacha { get { return (DozuBuff[0] >> 10) & 1; } }
    public int Podadres { get { return (DozuBuff[0] >> 5) & 31; } }
    public int SDCount { get { return DozuBuff[0] & 31; } }

    public string KS { get { return string.Format("Абонент:{0,2} Подадрес:{1,2} Передача: {2} Слов:{3,2}",
        Abonent, Podadres, Peredacha, SDCount == 0 ? 32 : SDCount); } }

    public ushort MKO_KS { get { return DozuBuff[0]; } }

    public ushort MKO_OS
    {
        get
        {
            switch (MKO_Format)
            {
                // In format 1 the returned word follows the data words. With SDCount 3 it is
                // DozuBuff[4], and with SDCount 0 (32 words) it is DozuBuff[33].
                case 0x01: return DozuBuff[(SDCount == 0 ? 32 : SDCount) + 1];
                case 0x02: return DozuBuff[1];
                default: return DozuBuff[1];
            }
        }
    }

    /// <summary>
    /// buf needs at least 82 bytes: a 10-byte header plus 36 words starting at offset 10.
    /// BitConverter throws on a shorter array and uses the machine's byte order.
    /// </summary>
    public Storage_Kadr(byte[] buf)
    {
        MessTime_Sec = BitConverter.ToUInt32(buf, 0);
        MessTime_Mks = BitConverter.ToUInt32(buf, 4);
        StatusWord = BitConverter.ToUInt16(buf, 8);

        for (int n = 0; n < 36; n++)
        {
            DozuBuff[n] = BitConverter.ToUInt16(buf, 10 + n * 2);
        }
    }

  

    public string DataToStr()
    {
        StringBuilder s = new StringBuilder();

        return s.ToString();
    }

    public TimeSpan KadrTime {
        get
        {
            // A tick is 100 ns, so a microsecond is 10 ticks: MessTime_Mks = 500000 adds 0.5 s.
            return TimeSpan.FromSeconds(MessTime_Sec) +
                TimeSpan.FromTicks(MessTime_Mks * 10L);
        } 
    }

    /// <summary>
    /// Copies the words right after DozuBuff[0]. SDCount 5 yields DozuBuff[1..5], and SDCount 0
    /// yields 32 words, DozuBuff[1..32].
    /// </summary>
    public ushort[] GetDataFormat1()
    {
        int count = SDCount;
        if (count == 0) count = 32;

        List<ushort> rez = new List<ushort>(count);

        for (int n = 1; n < count + 1; n++)
        {
            rez.Add(DozuBuff[n]);
        }
        return rez.ToArray();
    }

    public ushort[] GetData()
    {
        switch (MKO_Format)
        {
            case 1: return GetDataFormat1();
            case 2:
                // слово состояния ОУ
                int count = SDCount;
                if (count == 0) count = 32;

                List<ushort> rez = new List<ushort>(count);

                // Starts at index 2 because DozuBuff[1] holds the word MKO_OS returns for this
                // format, so SDCount 0 copies DozuBuff[2..33].
                for (int n = 2; n < count + 2; n++)
                {
                    rez.Add(DozuBuff[n]);
                }
                return rez.ToArray();
            // Any other format, including -1, yields an empty array rather than null.
            default: return new ushort[0];
        }
    }

    // корректировка времени с учетом времени начала работы АМК
    public void UpdateForAMK(uint sec_0)
    {
        // In the default unchecked context, a sec_0 larger than MessTime_Sec wraps this uint to a
        // large value instead of going negative. KadrTime then reads the adjusted seconds.
        MessTime_Sec -= sec_0;
    }


}
