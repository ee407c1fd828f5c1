using System;

namespace worker2
{
    /// <summary>
    /// Тип шаблона: CSV-таблица или SBL (INI)
    /// </summary>
    public enum SHABLON_MODE
    {
        CSV,
        INI
    }

    /// <summary>
    /// Формат вывода значения; числа совпадают с кодами формата, которые ShablonMain пишет в
    /// par_outfmt (HEX = 0, BIN = 1, OCT = 2, DEC = 3, FLOAT = 4, COMMENTCOMPARE = 5).
    /// </summary>
    public enum DecodeMode
    {
        SHEX = 0,
        BIN = 1,
        OCT = 2,
        DEC = 3,
        FLOAT = 4,
        ASIS = 5
    }

    /// <summary>
    /// Одно расшифрованное значение параметра. Value - поле класса, чтобы на него можно было
    /// взять указатель (fixed) при чтении double.
    /// </summary>
    public class DecodedTMIRec
    {
        public DateTime Time;
        public int PNum;
        public ulong Value;
        public double CValue;
        public int MType;
        public int MSType;
        public int MNum;
        public int FlatNumber;
    }
}
