/*
 * Decodes raw 32-bit word arrays of МЗБН and АППК recordings, as described by an XML template,
 * into a .tt record stream, an optional .bin stream of doubles, CSV rows and a log of bit-field
 * changes. Converter_Base derives every output file name from the .tt path and keeps a running
 * timer (_t_vkl). Its low 16 bits come from the machine part of each array and its high 16 bits
 * from the t_vkl_h parameter. It also remembers which template headers were actually emitted.
 * Parse_Array is the per-array step: it finds the array in the template by number, extracts each
 * variable with its bits and bit sets, and writes all of them stamped with one time.
 * Write_Head_And_Close runs at the end, prepending the header of used parameters to the written
 * .tt data and writing the .shbl template beside the .bin file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.IO;
using System.Xml.Serialization;

namespace cs_converter
{
    // декодировка и конвертирование бинарных файлов МЗБН

    public class ATMI_Kadr
    {
        public ushort Param_Count; // Количество реально переданных параметров
        public ushort ATMI_Type; // Номер массива
        public uint Takt ; // текущий такт таймера управления, млсек.
        /// <summary>
        /// Always 38 slots, filled regardless of Param_Count.
        /// </summary>
        public Int32[] Params = new Int32[38]; // параметры

        /// <summary>
        /// Layout is little-endian per BitConverter: type at offset 0, count at 2, Takt at 4, then
        /// 38 Int32 values from offset 8, so buf needs at least 8 + 38 * 4 = 160 bytes or
        /// BitConverter throws.
        /// </summary>
        public ATMI_Kadr(byte[] buf)
        {
            ATMI_Type = BitConverter.ToUInt16(buf, 0);
            Param_Count = BitConverter.ToUInt16(buf, 2);
            Takt = BitConverter.ToUInt32(buf, 4);
            for (int i = 0; i < 38; i++)
                Params[i] = BitConverter.ToInt32(buf, 8 + i * 4);
        }
        public TimeSpan Time()
        {
            // One Takt unit is 0.0512 s, e.g. Takt 1000 gives 51.2 s.
            return TimeSpan.FromSeconds(Takt * 0.0512);
        }
    }

    /// <summary>
    /// Convert must be overridden; Parse_Array, CopyTTRec and Write_Head_And_Close are the
    /// protected steps an override can combine, and all of them share the timer, used-header and
    /// output-name state held here.
    /// </summary>
    public class Converter_Base
    {
        #region Поля

        /// <summary>
        /// Оригинал в таймере (Т_ВКЛ)
        /// </summary>
        protected uint _t_vkl;

        /// <summary>
        /// Таймер в прошлом такте. Используется для определения того, что таймер залупился
        /// </summary>
        protected uint _t_vkl_prev;

        /// <summary>
        /// Time source for АППК arrays in milliseconds; Parse_Array divides it by 1000 and never
        /// assigns it.
        /// </summary>
        protected UInt32 _time_appk;

        /// <summary>
        /// Static buffers are shared by every instance and reused by each CopyTTRec call; the data
        /// buffer caps one record body at 1 MiB.
        /// </summary>
        static byte[] _tt_data_head_buf = new byte[8];
        static byte[] _tt_data_data_buf = new byte[1048576];

        protected String _src_file_name; // имя декодируемого файла
        protected String _tfd_file_name; // имя файла с расширением .tfd
        protected String _erfd_file_name; // Путь к файлу с заголовками новых или переименованных параметров
        protected String _tt_file_name; // файл с расширением .tt

        protected String _bin_file_name; // бинарный файл, который получается при декодировке
        protected String _csv_file_name; // csv-файл, который получается при декодировке
        protected String _sign_txt_file_name; // Файл, записывающий изменение битовых полей
        protected String _arrays_txt_file_name; // Файл, записывающий изменение битовых полей
        protected String _log_file_name;

        protected bool _only_bin_file; // Признак того, что будет только бинарный файл.

        /// <summary>
        /// Together with array numbers 123 or 14, turns on the МЗБН-400 repacking in Parse_Array.
        /// </summary>
        protected bool _is_mzbn;

        protected bool _slice_tt; // разбивать файл формата .tt в соответствии с 
                                  // внутренним временем в записях файла src_bin
                                  // (для 3-х файлов .tt - сгенерированных устройством ввода 
                                  // на беговой дорожке предпочтительно)

        protected HashSet<I_TT_Head_With_ID> _used_heads = new HashSet<I_TT_Head_With_ID>();
        /// <summary>
        /// Array numbers already reported as missing from the template, so each is logged once.
        /// </summary>
        protected List<int> _not_founded_in_shablon_arrays = new List<int>();

        private float _time_prev;
        private uint _num_prev;

        /// <summary>
        /// Counts only arrays found in the template.
        /// </summary>
        protected ulong _decoded_kadrs;

        protected bool _write_bin_file = true; // Признак записи бинарных файлов

        /// <summary>
        /// Passed to Template_XML.Write_Head_Used when the header is written.
        /// </summary>
        protected bool _tt_with_comments = true;

        /// <summary>
        /// Code page 1251, the Windows Cyrillic encoding, for text outputs.
        /// </summary>
        public System.Text.Encoding Text_Files_Encoding = Encoding.GetEncoding(1251);
        #endregion

        #region Конструкторы
        /// <summary>
        /// All outputs sit beside the .tt file: for out/run.tt they are run.bin, run.csv, run.log
        /// (bit changes), run.log.txt and run.decode_log in out. The source, tfd and erfd names are
        /// only stored.
        /// </summary>
        public Converter_Base(String src_file_name, String tfd_file_name, String erfd_file_name, String tt_file_name, bool slice_tt = false, bool tt_with_comments = true)
        {
            _src_file_name = src_file_name;
            _tfd_file_name = tfd_file_name;
            _erfd_file_name = erfd_file_name;
            _tt_file_name = tt_file_name;
            _slice_tt = slice_tt;
            _tt_with_comments = tt_with_comments;

            _bin_file_name = Path.Combine(Path.GetDirectoryName(tt_file_name), Path.GetFileNameWithoutExtension(tt_file_name) + ".bin");

            String dir_name = Path.GetDirectoryName(_tt_file_name);
            // Creates the .tt directory up front so later file creation there does not fail.
            if (!Directory.Exists(dir_name))
                Directory.CreateDirectory(dir_name);

            _csv_file_name = Path.Combine(dir_name, Path.GetFileNameWithoutExtension(_tt_file_name) + ".csv");
            _sign_txt_file_name = Path.Combine(dir_name, Path.GetFileNameWithoutExtension(_tt_file_name) + ".log");
            _arrays_txt_file_name = Path.Combine(dir_name, Path.GetFileNameWithoutExtension(_tt_file_name) + ".log.txt");
            _log_file_name = Path.Combine(dir_name, Path.GetFileNameWithoutExtension(_tt_file_name) + ".decode_log");
        }
        #endregion

        #region Методы

        #region Чисто виртуальные методы

        /// <summary>
        /// Base version always throws, so a converter class has to override it.
        /// </summary>
        public virtual void Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file,
            bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
        {
            throw new NotImplementedException("Метод Convert не реализован");
        }

        #endregion

        /// <summary>
        /// Text for the CSV: the raw word is read as signed or unsigned by Size, then multiplied by
        /// Coeff unless Coeff is 0 or 1, in which case the integer prints unchanged.
        /// </summary>
        protected string Format_Value(uint value, XML_Var head)
        {
            // Float type only scales the integer by Coeff; the bits are not reinterpreted as an
            // IEEE float.
            if (head.Get_TT_Type_enum() == Type_enum.Float)
            {
                if (head.Coeff == 0 || head.Coeff == 1)
                {
                    return value.ToString();
                }
                else
                {
                    double d_value = value * head.Coeff;
                    return d_value.ToString();
                }
            }

            // Signed types take the low 8, 16 or 32 bits with sign, e.g. Size 16 and value 0xFFFE
            // gives -2. Other sizes fall through to the unsigned switch below.
            if (head.Get_TT_Type_enum() == Type_enum.Знаковый)
            {
                switch (head.Size)
                {
                    case 8:
                        sbyte s8_val = (sbyte)value;
                        if (head.Coeff == 0 || head.Coeff == 1)
                        {
                            return s8_val.ToString();
                        }
                        else
                        {
                            double d_value = s8_val * head.Coeff;
                            return d_value.ToString();
                        }
                    case 16:
                        Int16 s16_val = (Int16)value;
                        if (head.Coeff == 0 || head.Coeff == 1)
                        {
                            return s16_val.ToString();
                        }
                        else
                        {
                            double d_value = s16_val * head.Coeff;
                            return d_value.ToString();
                        }
                    case 32:
                        Int32 s32_val = (Int32)value;
                        if (head.Coeff == 0 || head.Coeff == 1)
                        {
                            return s32_val.ToString();
                        }
                        else
                        {
                            double d_value = s32_val * head.Coeff;
                            return d_value.ToString();
                        }
                }
            }

            // Unsigned path truncates to the declared size, so Size 8 and value 0x1FF prints 255.
            switch (head.Size)
            {
                case 8:
                    byte u8_val = (byte)value;
                    if (head.Coeff == 0 || head.Coeff == 1)
                    {
                        return u8_val.ToString();
                    }
                    else
                    {
                        double d_value = u8_val * head.Coeff;
                        return d_value.ToString();
                    }
                case 16:
                    UInt16 u16_val = (UInt16)value;
                    if (head.Coeff == 0 || head.Coeff == 1)
                    {
                        return u16_val.ToString();
                    }
                    else
                    {
                        double d_value = u16_val * head.Coeff;
                        return d_value.ToString();
                    }
                case 32:
                    if (head.Coeff == 0 || head.Coeff == 1)
                    {
                        return value.ToString();
                    }
                    else
                    {
                        return (value * head.Coeff).ToString();
                    }
            }
            
            // Reached only for sizes other than 8, 16 and 32; here a Coeff of 1 still multiplies.
            return (head.Coeff != 0 ? value * head.Coeff : value).ToString();
        }

        /// <summary>
        /// Значение для файла bin до умножения на коэффициент: знаковые типы берут младшие 8, 16 или 32 бита со знаком, как в Format_Value
        /// </summary>
        protected double Bin_Value(uint value, XML_Var head)
        {
            // Non-signed types, and signed ones with an unlisted size, return the word unchanged.
            if (head.Get_TT_Type_enum() == Type_enum.Знаковый)
            {
                switch (head.Size)
                {
                    case 8: return (sbyte)value;
                    case 16: return (Int16)value;
                    case 32: return (Int32)value;
                }
            }
            return value;
        }

        /// <summary>
        /// Rebuilds _t_vkl from its current high word and the new 16-bit counter. A drop below the
        /// previous counter counts as a wrap and bumps the high word only when check_time_overflows
        /// is set. Example: previous 0xFFF0, new 0x0010, high 0 gives _t_vkl 0x10010.
        /// </summary>
        private void Update_T_VKL_ML(uint t_vkl_ml, bool check_time_overflows)
        {
            uint low_word = 0xFFFF;
            uint low_mask = t_vkl_ml & low_word;
            bool time_prev_less = t_vkl_ml < _t_vkl_prev;

            uint high_word = _t_vkl >> 16;
            if (time_prev_less)
            {
                if (check_time_overflows)
                    ++high_word;
            }

            // Shift is on a uint, so a high word of 0xFFFF that is bumped wraps the result back to
            // 0 in the upper half.
            _t_vkl = high_word << 16;
            _t_vkl |= low_mask;
            _t_vkl_prev = t_vkl_ml;
        }

        /// <summary>
        /// Replaces only the upper 16 bits with those of t_vkl_st, e.g. _t_vkl 0x0001ABCD and
        /// t_vkl_st 0x00030000 give 0x0003ABCD.
        /// </summary>
        protected void Update_T_VKL_ST(uint t_vkl_st)
        {
            _t_vkl = (_t_vkl & 0xFFFF) | (t_vkl_st & 0xFFFF0000);
        }

        /// <summary>
        /// Decodes one 16-word array: picks its number, looks it up in the template, updates the
        /// timer, extracts every variable, then writes .tt/.bin records, CSV rows and bit-change
        /// lines all stamped with one time. For МЗБН-400 arrays arr itself is rewritten in place.
        /// </summary>
        protected void Parse_Array(Template_XML template, System.IO.Stream tt_stream, System.IO.Stream bin_stream, 
            TextWriter tt_csv, bool write_csv_file, TextWriter sign_writer, uint[] arr, 
            bool write_subparams_to_tt, bool check_time_overflows, bool is_appk = false, uint appk_mas_num = 0)
        {
            int mas_number = 0;
            uint[] arr_copy = new uint[arr.Length];
            Array.Copy(arr, arr_copy, arr.Length);

            bool is_mzbn_400 = false; // признак МЗБН-400. Массивы приходящие с МЗБН-400 идут по-другому
            int bit_16_3_16_qnt = 0; // Доп. переменная в кот. будет храниться количество 16 бит во 2 слове 3-го блока
            int convert_counter = 0; // Доп. счетчик для подсчета реально переведенных нулей. Для корректировки 16 бит.
            if (!is_appk)
            {
                // Array number is bits 15 to 22 of word 0, e.g. 0x3D8000 gives 123.
                mas_number = (int)((arr[0] & 0x7F8000) >> 15);
                if (_is_mzbn && (mas_number == 123 || mas_number == 14)) // массив с кодом 123 изначально для МЗБН-200
                    is_mzbn_400 = true;   // если код массива 123
            }
            else
            {
                switch (appk_mas_num)
                {
                    case 1:
                        // АППК numbers are offset by 256 per type: type 1 adds bits 8 to 15 of
                        // word 0 (0x0500 gives 261), type 2 adds bits 8 and 9 of word 1, giving
                        // 512 to 515.
                        mas_number = (((int)appk_mas_num) << 8) + (int)((arr[0] & 0xFF00) >> 8);
                        break;
                    case 2:
                        mas_number = (((int)appk_mas_num) << 8) + (int)((arr[1] & 0x300) >> 8);
                        break;
                    // Any other АППК type aborts with an exception.
                    default:
                        String s = String.Format("Ошибка: неизвестный тип массива АППК - {0}", appk_mas_num);
                        throw new Exception(s);
                }
            }


            XML_Array mas;
            bool res = template.Arrays_Dictionary_Number.TryGetValue(mas_number, out mas);
            if (!res)
            {
                // Unknown arrays are skipped silently after the first log line, and they do not
                // touch the timer or the counter.
                if (!_not_founded_in_shablon_arrays.Contains(mas_number))
                {
                    _not_founded_in_shablon_arrays.Add(mas_number);
                    Log.Write(String.Format("В шаблоне на найден массив №{0}", mas_number));
                }
                return; // такой массив в шаблоне не описан
                // пропускаем и читаем дальше
            }
            ++_decoded_kadrs;

            if (!is_appk)
            {
                // Machine-part clock is the 16 bits 15 to 30 of word 1, e.g. 0x00018000 gives 3.
                uint t_vkl_ml = (arr[1] & 0x7FFF8000) >> 15; // 16 бит часов в машинный части
                Update_T_VKL_ML(t_vkl_ml, check_time_overflows);
            }

            // чтение одной записи из 16-ти слов
            XML_Var var_is_in_next_word = null; // переменная, часть бит которой
            // находится в следующем слове
            List<Converter_Base.Data> data_list = new List<Data>();
            List<string> tt_csv_str = new List<string>();
            List<string> sign_arrays_str = new List<string>();

            // Words 3 to 15 each carry a 16-bit field in bits 15 to 30. These are packed into
            // bytes, repeated bytes of value 16 are removed, and the rest is written back into
            // words from 3 on.
            if (is_mzbn_400) // если это массив МЗБН-400, нужно вытащить 16 бит из трех младших битов (5-3)
                // каждого слова машинной части + сдвиг битов вправо чтобы в массиве все было по-людски
            {
                // Читаем младшие 16 бит в массив байт
                using (var ms = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(ms))
                    {
                        for (int j = 3; j < 16; j++)
                        {
                            // 13 words give 26 bytes, each field written low byte first.
                            UInt16 trash_bits = (UInt16)((arr[j] >> 15) & 0xFFFF);
                            writer.Write(trash_bits);
                        }

                        writer.Flush();
                        ms.Position = 0;

                        // отсожим все нули, кроме первого
                        byte prev_byte = 0;
                        using (var new_ms = new MemoryStream())
                        using (var reader = new BinaryReader(ms))
                        {

                            while (reader.BaseStream.Position < reader.BaseStream.Length)
                            {
                                var stream_byte = reader.ReadByte();
                                // prev_byte changes only on kept bytes, so a run of bytes equal to
                                // 16 collapses to one, and each dropped byte is counted in
                                // bit_16_3_16_qnt.
                                if (prev_byte == 16 && stream_byte == 16) // если предыдущий и текущий ноль, то его не пишем в новый стрим
                                {
                                    ++bit_16_3_16_qnt;
                                }
                                else
                                {
                                    prev_byte = stream_byte;
                                    new_ms.WriteByte(stream_byte);
                                }
                            }

                            new_ms.Position = 0;

                            // Переводим оставшиеся биты обратно в uint и перезаписываем в массив 
                            // с затиранием младших битов 3-16-го слова
                            using (var new_reader = new BinaryReader(new_ms))
                            {
                                // Number of whole 16-bit words left; an odd trailing byte is not
                                // read back, e.g. 25 bytes gives 12.
                                convert_counter = (int)new_ms.Length / 2;
                                for (int j = 0; j < convert_counter; ++j)
                                {
                                    var uint_bytes = new_reader.ReadBytes(2);
                                    // Pairs are read high byte first, so a pair stored as 0x34,
                                    // 0x12 returns as 0x3412.
                                    Array.Reverse(uint_bytes);
                                    UInt16 uint_val = BitConverter.ToUInt16(uint_bytes, 0);
                                    uint memBuf = (((uint)uint_val) << 15);
                                    // Mask keeps bit 31 and bits 0 to 14 of the word and replaces
                                    // bits 15 to 30 with the repacked field.
                                    arr[j + 3] = (arr[j + 3] & 0x80007FFF) | memBuf;
                                }
                            }
                        }
                    }
                }
            }

            for (int wrd = 0; wrd < 16; wrd++) // перебираем 16 слов машинной части
            {
                // After repacking only words up to convert_counter + 2 hold data, e.g. 12 words
                // left stops the loop at word 15.
                if (is_mzbn_400 && wrd >= convert_counter + 3) // Проверка на выход за массив после вытаскивания 16 бит
                    break;

                List<XML_Array_Word> gr = mas[wrd];
                foreach (XML_Array_Word arr_word in gr)
                {
                    var var = arr_word.Var;

                    // Every variable met is remembered for the .tt header, even if the value later
                    // goes unused.
                    if (!_used_heads.Contains(var))
                        _used_heads.Add(var);

                    // Part of this variable in the current word was already OR-ed in from the
                    // previous word. Only one pending variable is tracked, and it resets once
                    // matched.
                    if (var == var_is_in_next_word) // если предыдущая переменная была в нескольких словах,
                    {                               // то она уже скопилась и данную структуру игнорим
                        var_is_in_next_word = null;
                        continue;
                    }

                    // Qntt low bits set, e.g. Qntt 5 gives 31.
                    uint var_mask = (uint)Math.Pow(2, arr_word.Qntt) - 1; // маска битов переменной
                    // Shift binds tighter than &, so the field is taken from Beg upward and then
                    // moved up by Var_beg within the variable.
                    uint value = ((arr[wrd]) >> arr_word.Beg & var_mask) << arr_word.Var_beg; // значение переменной
                    // For the last word this asks the template for word index 16.
                    List<XML_Array_Word> grNext = mas[wrd + 1];
                    foreach (XML_Array_Word wrdNext in grNext)
                    {
                        if (arr_word.Var == wrdNext.Var) // если она есть в следующем слове, то добавляем
                        {
                            var_mask = (uint)Math.Pow(2, wrdNext.Qntt) - 1;
                            // Continuation bits go into the low end unshifted, e.g. Beg 0, Qntt 4,
                            // Var_beg 12 in word n and Beg 3, Qntt 12 in word n + 1 give (a & 0xF)
                            // << 12 | (b >> 3) & 0xFFF.
                            value |= (arr[wrd + 1] >> wrdNext.Beg) & var_mask;
                            var_is_in_next_word = var;
                        }
                    }

                    Converter_Base.Data data = new Converter_Base.Data();
                    data.ID = var.ID;
                    // Whole bytes only: Size 12 stores one byte, the low 8 bits.
                    int byte_size = var.Size / 8;
                    // Record size counts the 8-byte header written by Data.Get_Data.
                    data.size = (UInt16)(byte_size + 8); //размер переменной + заголовок
                    data.data = new byte[byte_size];
                    for (int j = 0; j < byte_size; ++j)
                    {
                        data.data[j] = (byte)((value >> (8 * j)) & 0xFF);
                    }
                    // .bin value applies the signed reading of Bin_Value before scaling by Coeff.
                    data.value = Bin_Value(value, var) * var.Coeff;

                    data_list.Add(data);
                    // Row fields: name, formatted value, variable hex, raw word hex, comment,
                    // coefficient; time is prepended when written.
                    if (write_csv_file)
                        tt_csv_str.Add(String.Format("\"{0}\";\"{1}\";\"0x{2:X4}\";\"0x{3:X8}\";\"{4}\";{5}",
                            var.Name, Format_Value(value, var), value, arr[wrd], var.Comment, var.Coeff));

                    // t_vkl_h overwrites the high timer word after the machine clock update, so it
                    // supersedes any wrap increment, and the time below uses both.
                    if (!is_appk && var.Name == "t_vkl_h")
                        Update_T_VKL_ST(value);

                    if ((var.Bits.Count > 0) || (var.BitSets.Count > 0))
                    {
                        foreach (XML_Var_Bit xvb in var.Bits)
                        {
                            // With write_subparams_to_tt each bit becomes its own one-byte record
                            // with its own header.
                            uint bit = (value >> xvb.Index) & 1;
                            if (write_subparams_to_tt) //добавляем в таблицу тарировки подсостояние переменной
                            {
                                if (!_used_heads.Contains(xvb))
                                    _used_heads.Add(xvb);

                                Converter_Base.Data data2 = new Converter_Base.Data();
                                data2.ID = xvb.ID;
                                byte_size = 1;  // раз это бит, то же 1 байт
                                data2.size = (UInt16)(byte_size + 8); //размер переменной + заголовок
                                data2.data = new byte[byte_size];
                                for (int j = 0; j < byte_size; ++j)
                                {
                                    data2.data[j] = (byte)((bit >> (8 * j)) & 0xFF);
                                }
                                data2.value = bit;
                                data_list.Add(data2);
                            }

                            if (write_csv_file)
                                tt_csv_str.Add(String.Format(
                                    "\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}", xvb.Name, bit,
                                    "", "", "", ""));
                            // A change is logged when the bit differs from its last value or, on
                            // first sight, when it is 1. Prev_Value lives on the template object,
                            // so it persists across arrays and calls.
                            if ((!xvb.Prev_Value.HasValue && (bit != 0)) ||
                                (xvb.Prev_Value.HasValue && (xvb.Prev_Value != bit)))
                            {
                                sign_arrays_str.Add(String.Format(
                                    "{0}/{1} = {2} - (0x{3:X4}) {4}",
                                    xvb.Var.Name, xvb.Index, bit, value, xvb.Name));
                            }
                            xvb.Prev_Value = bit;
                        }

                        foreach (XML_Var_BitSet xvbs in var.BitSets)
                        {
                            // Bit set value is Length bits from Start, e.g. Start 4, Length 3 on
                            // 0x70 gives 7.
                            uint bits_mask = (uint)Math.Pow(2, xvbs.Length) - 1; // маска битов переменной
                            uint bits_value = (value >> xvbs.Start) & bits_mask; // значение переменной
                            if (write_subparams_to_tt) //добавляем в таблицу тарировки подсостояние переменной
                            {
                                if (!_used_heads.Contains(xvbs))
                                    _used_heads.Add(xvbs);

                                Converter_Base.Data data2 = new Converter_Base.Data();
                                data2.ID = xvbs.ID;
                                // Rounded up to whole bytes, e.g. Length 10 gives 2.
                                byte_size = ((int)Math.Ceiling((decimal)xvbs.Length / 8)); 
                                data2.size = (UInt16)(byte_size + 8); //размер переменной + заголовок
                                data2.data = new byte[byte_size];
                                for (int j = 0; j < byte_size; ++j)
                                {
                                    data2.data[j] = (byte)((bits_value >> (8 * j)) & 0xFF);
                                }
                                data2.value = bits_value;
                                data_list.Add(data2);
                            }

                            string bitset_value_str;
                            // Text label for the bit set value; an unknown value or an empty table
                            // leaves it empty.
                            if (xvbs.Values.Count > 0)
                            {
                                if (xvbs.Values.ContainsKey((int)bits_value))
                                    bitset_value_str = xvbs.Values[(int)bits_value];
                                else
                                    bitset_value_str = String.Empty;

                            }
                            else
                            {
                                bitset_value_str = String.Empty;
                            }

                            if (write_csv_file)
                                tt_csv_str.Add(String.Format(
                                    "\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}", xvbs.Name, bits_value,
                                    "", "", bitset_value_str, ""));
                            // Same change rule as single bits; the line shows the bit range Start
                            // to Start + Length - 1.
                            if ((!xvbs.Prev_Value.HasValue && (bits_value != 0)) ||
                                (xvbs.Prev_Value.HasValue && (xvbs.Prev_Value != bits_value)))
                            {
                                sign_arrays_str.Add(String.Format(
                                    "{0}/{1}-{2} = {3} - (0x{4:X4}) {5} - {6}",
                                    xvbs.Var.Name, xvbs.Start, xvbs.Start + xvbs.Length - 1, bits_value, value, xvbs.Name, bitset_value_str));
                            }
                            xvbs.Prev_Value = bits_value;
                        }
                    }
                }
            }
            float time;
            if (!is_appk)
            {
                // Timer ticks are 0.02 s, e.g. _t_vkl 0x10010 (65552) gives 1311.04 s.
                time = _t_vkl * 0.02f;
            }
            else
            {
                time = ((float)_time_appk) / 1000.0f;
            }
            _time_prev = time;
            _num_prev = arr[0];

            //запись
            //1. записываем .bin файл
            for (int i = 0; i < data_list.Count; ++i)
            {
                // Every record of this array gets the same time.
                data_list[i].time = time;
                byte[] bytes = data_list[i].Get_Data();
                tt_stream.Write(bytes, 0, bytes.Length);

                // .tt records are always written; .bin records only while _write_bin_file holds.
                if (_write_bin_file)
                {
                    byte[] bytes2 = data_list[i].Get_Bin_Data();
                    bin_stream.Write(bytes2, 0, bytes2.Length);
                }
            }

            //2. записываем .csv и .sign файлы
            for (int i = 0; i < tt_csv_str.Count; ++i)
            {
                tt_csv.WriteLine("\"{0}\";{1}", time, tt_csv_str[i]);
            }

            for (int i = 0; i < sign_arrays_str.Count; ++i)
            {
                // Time is left-aligned in 8 characters with 2 decimals.
                sign_writer.WriteLine("{0,-8:f2} | {1}", time, sign_arrays_str[i]);
            }            
        }
        #endregion

        /// <summary>
        /// One decoded value: size, ID, time and raw bytes feed the .tt record, and the scaled
        /// double feeds the .bin record.
        /// </summary>
        protected class Data
        {
            public UInt16 size;
            public UInt16 ID;
            public float time;
            public byte[] data;
            public double value;

            /// <summary>
            /// .tt record: 2-byte size, 2-byte ID, 4-byte float time, then the raw bytes, in
            /// BitConverter byte order.
            /// </summary>
            public byte[] Get_Data()
            {
                byte[] result = new byte[8 + data.Length];

                Array.Copy(BitConverter.GetBytes(size), 0, result, 0, 
                    2);
                Array.Copy(BitConverter.GetBytes(ID), 0, result, 2, 
                    2);
                Array.Copy(BitConverter.GetBytes(time), 0, result, 4, 
                    4);
                Array.Copy(data, 0, result, 8, data.Length);

                return result;
            }

            /// <summary>
            /// .bin record is always 24 bytes: time, ID and value, each as a double.
            /// </summary>
            public byte[] Get_Bin_Data()
            {
                List<byte> result = new List<byte>(24);
                result.AddRange(BitConverter.GetBytes((double)time));
                result.AddRange(BitConverter.GetBytes((double)ID));
                result.AddRange(BitConverter.GetBytes(value));
                return result.ToArray();
            }
        }

        /// <summary>
        /// Copies one .tt record: the 8-byte header, then size minus 8 body bytes, matching the
        /// layout of Data.Get_Data. Returns the bytes read.
        /// </summary>
        protected long CopyTTRec(System.IO.Stream src, System.IO.Stream dst)
        {
            long bytesCopied = 0;

            byte[] recSizeInBytes = _tt_data_head_buf;
            int bytesReaded = src.Read(recSizeInBytes, 0, 8);
            bytesCopied += bytesReaded;

            // Size is the first two header bytes and includes the header itself.
            UInt16 recSize = BitConverter.ToUInt16(recSizeInBytes, 0);
            dst.Write(recSizeInBytes, 0, bytesReaded);

            byte[] data = _tt_data_data_buf;

            bytesReaded = src.Read(data, 0, recSize - 8);
            bytesCopied += bytesReaded;
            dst.Write(data, 0, bytesReaded);

            return bytesCopied;
        }

        /// <summary>
        /// Заголовок с использованными параметрами пишется в tmp.tt рядом с программой, за ним данные ТТ,
        /// затем tmp.tt заменяет файл ТТ; бинарный файл закрывается, и рядом пишется его шаблон .shbl
        /// </summary>
        protected void Write_Head_And_Close(Template_XML template, FileStream tt_file, FileStream bin_file)
        {
            // Flushed so every record written so far is in the file before it is copied.
            tt_file.Flush();
            string tmp_file_name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp.tt");
            using (var tmp_file = new FileStream(tmp_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                template.Write_Head_Used(tmp_file, _used_heads, _tt_with_comments);
                // Rewound because writing left the position at the end.
                tt_file.Position = 0;
                tt_file.CopyTo(tmp_file);
                // Both files are closed before the .tt file is deleted and the temporary one is
                // moved into its place.
                tt_file.Close();
                tmp_file.Close();
                // Deleted first since File.Move does not overwrite an existing target.
                File.Delete(_tt_file_name);
                File.Move(tmp_file_name, _tt_file_name);
            }

            // .bin file and its .shbl template are handled only when .bin output is on.
            if (_write_bin_file)
            {
                bin_file.Close();
                template.Write_Shbl(_bin_file_name + ".shbl");
            }
        }
    }
}
