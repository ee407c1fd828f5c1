using System;
using cs_converter;
using System.Collections.Generic;
using System.IO;


/// <summary>
/// Конвертер для выходных файлов ИКРЛ (*.txt). Каждая непустая строка - один массив: его 16 слов
/// в шестнадцатеричном виде через пробелы или табуляции (недостающие слова - нули, лишние не
/// читаются). Слова массива расположены, как в кадре ГРОМ СПНМ: слово 0 - заголовок с номером
/// массива, слово 1 - t_vkl; перепаковки массивов 14 и 123 (МЗБН-400), как у СПНМ, нет.
/// </summary>
public class GROM_IKRL : Converter_Base
{
    /// <summary>
    /// Конвертер для выходных файлов ИКРЛ
    /// </summary>
    ///  <param name = "src_file_name" > Исходный файл</param>
    ///  <param name = "tfd_file_name" > Имя файла шаблона</param>
    ///  <param name = "erfd_file_name" > Имя файла шаблона признаков</param>
    ///  <param name = "tt_file_name" > Имя выходного файла ТТ</param>
    public GROM_IKRL(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool slice_tt = false, bool tt_with_comments = true) : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, slice_tt, tt_with_comments) { }

    public override void Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file, bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
    {
        _decoded_kadrs = 0;
        _write_bin_file = write_bin_file;
        Template_XML template = new Template_XML(_tfd_file_name, _erfd_file_name);

        uint[] words = new uint[16];

        using (var src_file = new StreamReader(_src_file_name, Text_Files_Encoding))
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
                string line;
                while ((line = src_file.ReadLine()) != null)
                {
                    string[] hex_words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (hex_words.Length == 0) continue;
                    kadr_num++;

                    Array.Clear(words, 0, words.Length);
                    for (int i = 0; i < Math.Min(hex_words.Length, words.Length); i++)
                        words[i] = System.Convert.ToUInt32(hex_words[i], 16);

                    if (write_arrays_file)
                    {
                        // Как у ГРОМ СПНМ: биты 15-22 заголовка - режим и номер массива, биты
                        // 15-30 слова 1 - t_vkl по 0.02 с
                        uint arr1_mode = (words[0] & 0x7F8000) >> 15;
                        arrays_txt_file.Write(String.Format("реж. {0} ТМ №{1,-2} ({2:X2}) t_vkl: {3:f2} СД: ", arr1_mode & 0x07, arr1_mode >> 3, arr1_mode, ((words[1] & 0x7FFF8000) >> 15) * 0.02));
                        log_file.Write("Строка №{0}:", kadr_num);
                        for (int i = 0; i < words.Length; i++)
                        {
                            arrays_txt_file.Write("{0}:{1:X08} ", i, words[i]);
                            log_file.Write(" {0:X08}", words[i]);
                        }
                        arrays_txt_file.WriteLine();
                        log_file.WriteLine();
                    }

                    Parse_Array(template, tt_file, bin_file, csv_file, write_csv_file, sign_file, words, write_subparams_to_tt, check_time_overflows);
                }
                Log.Write("Всего просмотрено кадров: " + kadr_num);
                Log.Write("Всего разобрано кадров: " + _decoded_kadrs);
                Log.Write("Всего найдено параметров и субпараметров: " + _used_heads.Count);

                if (write_csv_file)
                    csv_file.Close();
                if (write_arrays_file)
                {
                    arrays_txt_file.Close();
                    log_file.Close();
                }

                Write_Head_And_Close(template, tt_file, bin_file);
            }
        }
    }
}
