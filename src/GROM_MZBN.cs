using System;
using cs_converter;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;


/// <summary>
/// Converter for ГРОМ МЗБН recordings. Each frame is 1020 bytes, read as 255 32-bit words. The
/// words of one data array may be spread over consecutive frames, so Array_Assembler collects them,
/// and every array it reports as complete goes to Parse_Array.
/// </summary>
public class GROM_MZBN : Converter_Base
{
    /// <summary>
    /// Конвертер для выходных файлов прибора ГРОМ (МЗБН №065)
    /// </summary>
    ///  <param name = "src_file_name" > Исходный файл</param>
    ///  <param name = "tfd_file_name" > Имя файла шаблона, этот параметр может быть либо именем XML-файла с шаблоном, либо строкой с базаовым адресом ООВ</param>
    ///  <param name = "tt_file_name" > Имя выходного файла ТТ</param>
    ///  <param name = "slice_tt" > Разбивать ли выходной файл на порции по 10 секунд, что бы указатель времени в нём обнулялся, так как он того требует</param>
    ///  <param name = "tt_with_comments" > Сохранить как комментарии к созданному файлу ТТ отладочную информацию - какие параметры декодированы из этого источника</param>
    public GROM_MZBN(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name,  bool slice_tt = false, bool tt_with_comments = true) : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name,  slice_tt, tt_with_comments) { }

    /// <summary>
    /// Names the failure flags held in bits 3-11 of the value; bits 0-2 and anything above bit 11
    /// are ignored. With no flag set the result is an empty string. Example: 0x18 gives "Отказ СУ,
    /// Отказ БИНС".
    /// </summary>
    private string Parse_kssu(uint kssu)
    {
        List<string> codes = new List<string>(9);
        if ((kssu & 0x8) != 0) codes.Add("Отказ СУ");
        if ((kssu & 0x10) != 0) codes.Add("Отказ БИНС");
        if ((kssu & 0x20) != 0) codes.Add("Отказ РВ");
        if ((kssu & 0x40) != 0) codes.Add("Отказ БУПР");
        if ((kssu & 0x80) != 0) codes.Add("Отказ НАП");
        if ((kssu & 0x100) != 0) codes.Add("Отказ модуля КРЛ");
        if ((kssu & 0x200) != 0) codes.Add("Отказ модуля ИРЛ");
        if ((kssu & 0x400) != 0) codes.Add("Отказ БР");
        if ((kssu & 0x800) != 0) codes.Add("Отказ КП-ЭВ");
        return string.Join(", ", codes);
    }

    /// <summary>
    /// Frames are decoded first and the TT data written. The header of used parameters is known
    /// only at the end, so it is written afterwards and the data is copied behind it.
    /// </summary>
    public override void Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file, bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
    {
        _is_mzbn = true;
        _decoded_kadrs = 0;
        _write_bin_file = write_bin_file;
        Template_XML template;
        try
        {
            template = new Template_XML(_tfd_file_name, _erfd_file_name);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        TT tt = new TT(_tt_file_name);
        Array_Assembler assembler = new Array_Assembler();
        // A frame is 255 words of 4 bytes, hence 1020 bytes. MAX_ARRAY_SIZE is the byte size of
        // the frame buffer and MAX_KADR_SIZE the word count.
        const int MAX_ARRAY_SIZE = 1020, MAX_KADR_SIZE = 255;
        byte[] kadr = new byte[MAX_ARRAY_SIZE];
        List<uint> words = new List<uint>(MAX_KADR_SIZE);
        List<uint> kadr_arrays = new List<uint>();
        uint tec_array = 0;
        uint up_kadr, word, adr, data, arr_num, per, up;
        uint arr7_mode, arr7_num, arr7_per;
        uint arr23_t_vkl, arr23_bsu_mode, arr23_kssu;
        string comment;
        int[] full_arrays;

        using (var src_file = new FileStream(_src_file_name, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var tt_file = new FileStream(_tt_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
        {
            FileStream bin_file = null;
            if (_write_bin_file) bin_file = new FileStream(_bin_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            using (StreamWriter sign_file = new StreamWriter(_sign_txt_file_name, false, Text_Files_Encoding))
            {
                StreamWriter csv_file = null;
                if (write_csv_file)
                {
                    csv_file = new StreamWriter(_csv_file_name, false, Text_Files_Encoding);
                    csv_file.WriteLine("\"Время\";\"Название\";\"Значение\";\"Значение (исходное)\";\"Слово массива\";\"Комментарий\";\"Масштаб\"");
                }
                StreamWriter arrays_txt_file = null, log_file = null;
                if (write_arrays_file)
                {
                    arrays_txt_file = new StreamWriter(_arrays_txt_file_name, false, Text_Files_Encoding);
                    log_file = new StreamWriter(_log_file_name, false, Text_Files_Encoding);
                }
                Log.Write("Начало обработки");
                int kadr_num = 0;
                while (src_file.Position < src_file.Length)
                {
                    // A short last frame gives only the words it holds.
                    int read = src_file.Read(kadr, 0, kadr.Length);
                    kadr_num++;
                    words.Clear();
                    for (int i = 0; i < read / 4; i++)
                    {
                        // Word i starts at byte i*4, decoded in the machine byte order used by
                        // BitConverter.
                        uint word1 = BitConverter.ToUInt32(kadr, i * 4);
                        // A zero word is treated as an empty slot. It is neither logged nor passed
                        // on, so it never overwrites a memory cell of the assembler.
                        if (word1 != 0)
                        {
                            words.Add(word1);
                            assembler.AddWord(word1, kadr_num);
                        }
                    }
                    if (write_arrays_file)
                    {
                        log_file.WriteLine("Кадр №{0}", kadr_num);
                        kadr_arrays.Clear();
                        for (int i = 0; i < words.Count; i++)
                        {
                            word = words[i];
                            // Word layout: bits 0-7 address, 8-14 data, 15-30 variable part, bit
                            // 31 flag. Example: 0x80048201 gives adr 0x01, data 0x02, per 0x0009,
                            // up 1.
                            adr = word & 0xff;
                            data = (word & 0x00007f00) >> 8;
                            per = (word & 0x7fff8000) >> 15;
                            up = (word & 0x80000000) >> 31;
                            comment = "";
                            if (adr == 1)
                            {
                                // Header word (address 1): per bits 0-2 are the mode type, bits
                                // 3-7 the array number, bits 8-13 the variable part. The array
                                // number is word bits 18-22, the same field Array_Assembler reads.
                                // Values without an enum member are printed as numbers.
                                arr7_mode = per & 0x07;
                                arr7_num = (per & 0x000000f8) >> 3;
                                arr7_per = (per & 0x003f00) >> 8;
                                comment = String.Format("Тип режима: {0} Массив №{1} Переменная часть: {2}", (Mode_Type)arr7_mode, arr7_num, arr7_per);
                                // Words at addresses 2 and 0x11 leave tec_array unchanged, so the
                                // log attributes them to the array named last.
                                tec_array = arr7_num;
                            }
                            else if (adr == 2)
                            {
                                // Here t_vkl spans bits 8-30, so the data field is part of it; the
                                // arrays file below reads bits 15-30 of the same word. One unit is
                                // printed as 0.02 s: 100 gives "2.00 сек.".
                                arr23_t_vkl = (word & 0x7fffff00) >> 8;
                                comment = String.Format("t_vkl: {0:f2} сек.", (arr23_t_vkl * 0.02));
                            }
                            else if (adr == 0x11)
                            {
                                // The mode is per bits 0-1. The flags come from the same per
                                // value, and Parse_kssu ignores bits 0-2, so the mode bits never
                                // show up as failures. Value 3 has no BSU_Mode member and prints
                                // as a number.
                                arr23_bsu_mode = per & 0x3;
                                comment = String.Format("Режим БСУ: {0} Признаки:[{1}]", (BSU_Mode)arr23_bsu_mode, Parse_kssu(per));
                            }
                            else
                            {
                                // The array is the address high nibble plus one, e.g. 0x35 gives
                                // array 4. This rule serves only the log; the assembler takes the
                                // cells of each array from its structure table.
                                tec_array = ((adr & 0xF0) >> 4) + 1;
                            }
                            // Keeps array numbers in order of first appearance, without
                            // duplicates.
                            if (!kadr_arrays.Contains(tec_array)) kadr_arrays.Add(tec_array);
                            // tec_array (argument 6) is printed before the comment (argument 5).
                            log_file.WriteLine("{0:X8} {1:X2} {2:X2} {3:X4} {4} {6} {5}", word, adr, data, per, up, comment, tec_array);
                        }
                        log_file.WriteLine("Массивы в кадре: {0} Слов в кадре: {1}", String.Join(",", kadr_arrays), words.Count);
                    }

                    // Called once per frame, after all its words are added, because completeness
                    // is judged against the current frame number.
                    full_arrays = assembler.Have_Full_Array(kadr_num);
                    if (full_arrays.Length > 0)
                    {
                        foreach (int full_array in full_arrays)
                        {
                            // Get_Array clears the received marks of the array's cells, so the
                            // same array is not reported again until its cells arrive anew.
                            uint[] array_words = assembler.Get_Array(full_array);
                            Parse_Array(template, tt_file, bin_file, csv_file, write_csv_file, sign_file, array_words, write_subparams_to_tt, check_time_overflows);

                            if (write_arrays_file)
                            {
                                // Bits 15-22 of word 0, the header: the low 3 bits are the mode,
                                // the upper 5 the array number. Example: header 0x00110001 gives
                                // 0x22, printed as mode 2, array 4. Word 1 holds t_vkl in bits
                                // 15-30, at 0.02 s per unit.
                                uint arr1_mode = (array_words[0] & 0x7F8000) >> 15;
                                arrays_txt_file.Write(String.Format("реж. {0} ТМ №{1,-2} ({2:X2}) t_vkl: {3:f2} СД: ", arr1_mode & 0x07, arr1_mode >> 3, arr1_mode, ((array_words[1] & 0x7FFF8000) >> 15) * 0.02));
                                log_file.Write("Собрался массив №{0}:", full_array);
                                for (int i = 0; i < array_words.Length; i++)
                                {
                                    arrays_txt_file.Write("{0}:{1:X08} ", i, array_words[i]);
                                    log_file.Write(" {0:X08}", array_words[i]);
                                }
                                arrays_txt_file.WriteLine();
                                log_file.WriteLine();
                            }
                        }
                        // A blank line ends the frame's block in the log.
                        if (write_arrays_file) log_file.WriteLine();
                    }
                    else if (write_arrays_file)
                    {
                        log_file.WriteLine("Кадр не завершил сборку какого-либо массива");
                        log_file.WriteLine();
                    }
                }
                Log.Write("Всего просмотрено кадров: " + kadr_num);
                Log.Write("Всего разобрано кадров: " + _decoded_kadrs);
                Log.Write("Всего найдено параметров и субпараметров: " + _used_heads.Count);

                if (write_csv_file)
                {
                    csv_file.Flush();
                    csv_file.Close();
                }
                if (write_arrays_file)
                {
                    arrays_txt_file.Flush();
                    arrays_txt_file.Close();
                    log_file.Flush();
                    log_file.Close();
                }

                Write_Head_And_Close(template, tt_file, bin_file);
            }
        }

      
    }

    /// <summary>
    /// Возможные режимы работы БСУ
    /// </summary>
    private enum BSU_Mode { Неизвестный = -1, Штатный, Имитация, АвтономныйКонтроль }
    /// <summary>
    /// Возможные типы режимов котроллера
    /// </summary>
    private enum Mode_Type { Неизвестный = -1, Контроль, Выставка, АвтономныйПолет }
    //----------------------------------------------------------
    /// <summary>
    /// Класс собирает массивы
    /// </summary>
    private class Array_Assembler 
    {
        /// <summary>
        /// Размер памяти - 256 слов
        /// </summary>
        private const int MEM_SIZE = 256;
        /// <summary>
        /// встроенную в программу структура массивов
        /// </summary>
        private static int[][] DEFAULT_ARRAY_STRUCTURE = new int[][]
        {
            new int[] { 1, 1, 2, 16, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 },
            new int[] { 2, 1, 2, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31 },
            new int[] { 3, 1, 2, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47 },
            new int[] { 4, 1, 2, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63 },
            new int[] { 5, 1, 2, 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77, 78, 79 },
            new int[] { 6, 1, 2, 82, 83, 84, 85, 86, 87, 88, 89, 90, 91, 92, 93, 94, 95 },
            new int[] { 7, 1, 2, 98, 99, 100, 101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 111 },
            new int[] { 8, 1, 2, 114, 115, 116, 117, 118, 119, 120, 121, 122, 123, 124, 125, 126, 127 },
            new int[] { 9, 1, 2, 130, 131, 132, 133, 134, 135, 136, 137, 138, 139, 140, 141, 142, 143 },
            new int[] { 10, 1, 2, 146, 147, 148, 149, 150, 151, 152, 153, 154, 155, 156, 157, 158, 159 },
            new int[] { 11, 1, 2, 162, 163, 164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175 },
            new int[] { 12, 1, 2, 178, 179, 180, 181, 182, 183, 184, 185, 186, 187, 188, 189, 190, 191 },
            new int[] { 13, 1, 2, 194, 195, 196, 197, 198, 199, 200, 201, 202, 203, 204, 205, 206, 207 },
            new int[] { 14, 1, 2, 210, 211, 212, 213, 214, 215, 216, 217, 218, 219, 220, 221, 222, 223 },
            new int[] { 15, 1, 2, 226, 227, 228, 229, 230, 231, 232, 233, 234, 235, 236, 237, 238, 239 },
            new int[] { 16, 1, 2, 242, 243, 244, 245, 246, 247, 248, 249, 250, 251, 252, 253, 254, 255 },
            new int[] { 17, 1, 2, 32, 48, 64, 80, 96, 112, 128, 144, 160, 176, 192, 208, 224, 240 },
            new int[] { 18, 1, 2, 33, 49, 65, 81, 97, 113, 129, 145, 161, 177, 193, 209, 225, 241 },
        };
        /// <summary>
        /// Версия встроенной структуры массивов
        /// </summary>
        private static DateTime DEFAULT_ARRAY_STRUCTURE_VERSION = new DateTime(2018, 6, 22);

        /// <summary>
        /// Структура массивов - каждый массив содержит перед номером слова
        /// </summary>
        private int[][] _arrays_structure;
        /// <summary>
        /// Версия структуры массивов
        /// </summary>
        private DateTime _array_structure_version;

        //Эти массивы дожны работать как памят о прошлых кадрах
        private uint[] _mem = new uint[MEM_SIZE];
        /// <summary>
        /// Holds, for each address, the word received before the current one. Only cell 1, the
        /// header, is read from it, to recover the previous array number and header word.
        /// </summary>
        private uint[] _mem_prev = new uint[MEM_SIZE];
        /// <summary>
        /// В каком кадре получено это слово
        /// </summary>
        private int[] _kadr_num = new int[MEM_SIZE];

        /// <summary>
        /// The structure file sits next to the executable and is created from the built-in table
        /// when absent.
        /// </summary>
        private static string arrays_structure_file_name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "arrays_addresses.json");

        /// <summary>
        /// Конструктор
        /// </summary>
        public Array_Assembler()
        {
            // Loading may write the structure file, so constructing an assembler can create or
            // overwrite arrays_addresses.json.
            Load_Structure(arrays_structure_file_name);
        }

        /// <summary>
        /// Загружает структуру массивов. Если файл не найден или пробема с версией, то использует массив в перееменной DEFAULT_ARRAY_STRUCTURE
        /// </summary>
        /// <param name="file_name">Имя файла с описанием структуры массивов</param>
        private void Load_Structure(string file_name)
        {
            // Each row is the array number followed by the cell addresses, in the order Get_Array
            // returns the words. Addresses must be 0-255 because they index the 256 memory cells.
            // A file older than the built-in table is replaced by it and rewritten; an equal or
            // newer one is used as it is.
            if (File.Exists(file_name))
            {
                var json = File.ReadAllText(file_name);
                var jser = new DeJson.Deserializer(false);
                var data = jser.Deserialize<ArrayStructure>(json);
                _array_structure_version = data.Version;
                _arrays_structure = data.Structure;
                if (_array_structure_version < DEFAULT_ARRAY_STRUCTURE_VERSION)
                {
                    _array_structure_version = DEFAULT_ARRAY_STRUCTURE_VERSION;
                    _arrays_structure = DEFAULT_ARRAY_STRUCTURE;
                    Save_Structure(file_name);
                }
            }
            else
            {
                _array_structure_version = DEFAULT_ARRAY_STRUCTURE_VERSION;
                _arrays_structure = DEFAULT_ARRAY_STRUCTURE;
                Save_Structure(file_name);
            }
        }
        /// <summary>
        /// Сохраняет структуру массивов в указанный файл
        /// </summary>
        /// <param name="file_name">Имя файла со структурой массивов</param>
        private void Save_Structure(string file_name)
        {
            var data = new ArrayStructure()
            {
                Version = _array_structure_version,
                Structure = _arrays_structure
            };
            string json_str = DeJson.Serializer.Serialize(data, false, true, false);
            System.IO.File.WriteAllText(file_name, json_str);
        }

        /// <summary>
        /// Класс используется для хранения структуры массивов при сохранении/загрузке в JSON.
        /// </summary>
        private class ArrayStructure
        {
            /// <summary>
            /// Версия структуры
            /// </summary>
            public DateTime Version;
            /// <summary>
            /// Структура массивов - каждый массив содержит перед номером слова
            /// </summary>
            public int[][] Structure;
        }

        /// <summary>
        /// В классе сборщика массивов появилось новое слово. Передайте его в сборщик для дальнейшей обработки.
        /// </summary>
        /// <param name="word">Новое слово</param>
        /// <param name="kadr_num">Номер кадра для нового слова</param>
        public void AddWord(uint word, int kadr_num)
        {
            // The low byte selects the cell, so any word maps into the 256 cells.
            uint adr = word & 0xff;

            // The old word moves to _mem_prev before being overwritten. A second word for the same
            // address in one frame leaves the first in _mem_prev and drops the older one.
            _mem_prev[adr] = _mem[adr];
            _mem[adr] = word;
            // Frame numbers start at 1, so any non-zero value marks the cell as received;
            // Get_Array resets it to 0.
            _kadr_num[adr] = kadr_num;
        }
        /// <summary>
        /// Номер текущего собирающегося массива
        /// </summary>
        /// <returns></returns>
        private int Arr_num_in_mem()
        {
            // The array number comes from header bits 18-22 and is 0 while no header has arrived.
            // Example: 0x00110001 gives 4.
            return (int)((_mem[1] >> 18) & 0x1f);
        }
        /// <summary>
        /// Номер прошлого собирающегося массива
        /// </summary>
        /// <returns></returns>
        private int Arr_num_in_prev_mem()
        {
            return (int)((_mem_prev[1] >> 18) & 0x1f);
        }

        /// <summary>
        /// Функция определяет, какие массивы собрались полностью и возвращает их номера. Так же дополнительно проверяет не сложился ли случаем массив из ячеек памяти различных кадров со сдвигом, превышающим 1 слово
        /// </summary>
        /// <param name="curr_kadr_num">Номер текущего кадра</param>
        /// <returns>Массивы, в которые добавлены все слова</returns>
        public int[] Have_Full_Array(int curr_kadr_num)
        {
            // An array counts as complete when all its cells are marked received, the newest
            // arrived in the current frame, all came within two consecutive frames, and its number
            // matches the current or previous header. Example with current frame 8: cells from
            // frames 7 and 8 pass, one from frame 6 fails, and all from frame 7 is not reported.
            // Only two header numbers are compared, so at most two arrays are returned per call.
            List<int> arrays_nums = new List<int>();
            var mem = Arr_num_in_mem();
            var mem_prev = Arr_num_in_prev_mem();
            //перебираем все массивы по очереди
            for (int num = 0; num < _arrays_structure.Length; num++)
            {
                List<int> arr_kadrs = new List<int>(_arrays_structure[num].Length);
                int cur_arr_num = _arrays_structure[num][0];
                //проходим по массиву, начиная со слова-заголовка, запоминая кадры, в котрых хранятся слова. Однако кадры могут быть не только текущими, но и прошлыми и позапрошлыми, поэтому нужно проверить чтобы слово было хотя бы в текущем кадр
                for (int word = 1; word < _arrays_structure[num].Length; word++)
                {
                    int kadr = _kadr_num[_arrays_structure[num][word]];
                    // 0 means the cell was never received or was consumed by Get_Array.
                    if (kadr > 0) arr_kadrs.Add(kadr);
                }
                //если все кадры получены, то массив собрался
                if (arr_kadrs.Count == (_arrays_structure[num].Length - 1))
                {
                    int min_kadr = arr_kadrs.Min();
                    int max_kadr = arr_kadrs.Max();
                    //доп проверка 1. Нужно проверить тзапоминали ш последний ли в этом массиве кадр мы получили
                    //доп проверка 2. Этот массив верен только если все его слова получены за 1 такт(2 такта в прошлом)
                    if (curr_kadr_num == max_kadr && max_kadr - min_kadr <= 1)
                    {
                        //ну и массив будет драться, только если тзапоминали  его в качестве прошлого или текущего
                        if ((cur_arr_num == mem) || (cur_arr_num == mem_prev)) arrays_nums.Add(_arrays_structure[num][0]);

                    }
                }
            }
           
            return arrays_nums.ToArray();
        }

        /// <summary>
        /// Возвращает массив с заданным номером
        /// </summary>
        /// <param name="arr">Номер массива</param>
        /// <returns>Слова массива</returns>
        public uint[] Get_Array(int arr)
        {
            //формируем массив слов
            List<uint> words = new List<uint>();
            var mem = Arr_num_in_mem();
            var mem_prev = Arr_num_in_prev_mem();

            // Uses the first row with the given number; an unknown number yields an empty array.
            // The received marks of all its cells are cleared, including cells 1 and 2, which
            // every row of the built-in table shares.
            for (int i = 0; i < _arrays_structure.Length; i++)
            {
                if (_arrays_structure[i][0] == arr)
                {
                    for (int j = 1; j < _arrays_structure[i].Length; j++)
                    {
                        int adr = _arrays_structure[i][j];
                        words.Add(_mem[adr]);
                        _kadr_num[adr] = 0; //сбрасываем флаги, что массив собран
                    }
                    // If the array belongs to the previous header and not the current one, word 0
                    // is replaced by the previous header so that it describes this array's own
                    // data.
                    if (arr == mem || arr != mem_prev) break;
                    
                    words[0] = _mem_prev[1];
                    break;
                }
            }
            return words.ToArray();
        }
    }
}
