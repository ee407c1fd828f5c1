using System;
using cs_converter;
using System.Collections.Generic;
using System.IO;


/// <summary>
/// Конвертер для выходных файлов АППК (*.reg). Кадр - 160 байт: 8 байт заголовка, как у ATMI_Kadr
/// (u16 тип массива АППК, u16 количество, u32 время в мс), затем 16 слов массива по 4 байта
/// (байты 8-71); остаток кадра не используется. Тип (1 или 2) выбирает в Parse_Array, где лежит
/// номер массива, другой тип прерывает обработку; время записи берётся из заголовка.
/// </summary>
public class GROM_APPK : Converter_Base
{
    /// <summary>
    /// Конвертер для выходных файлов АППК
    /// </summary>
    ///  <param name = "src_file_name" > Исходный файл</param>
    ///  <param name = "tfd_file_name" > Имя файла шаблона</param>
    ///  <param name = "erfd_file_name" > Имя файла шаблона признаков</param>
    ///  <param name = "tt_file_name" > Имя выходного файла ТТ</param>
    public GROM_APPK(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool slice_tt = false, bool tt_with_comments = true) : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, slice_tt, tt_with_comments) { }

    public override void Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file, bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
    {
        _decoded_kadrs = 0;
        _write_bin_file = write_bin_file;
        Template_XML template = new Template_XML(_tfd_file_name, _erfd_file_name);

        byte[] kadr = new byte[160];
        uint[] words = new uint[16];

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
                    if (src_file.Read(kadr, 0, kadr.Length) < kadr.Length)
                        break;
                    kadr_num++;

                    // Заголовок и слова массива читаются так же, как кадр АТМИ
                    var head = new ATMI_Kadr(kadr);
                    for (int i = 0; i < words.Length; i++)
                        words[i] = (uint)head.Params[i];
                    _time_appk = head.Takt;

                    if (write_arrays_file)
                    {
                        log_file.Write("Кадр №{0} Тип: {1} Количество: {2} Время: {3} мс", kadr_num, head.ATMI_Type, head.Param_Count, head.Takt);
                        arrays_txt_file.Write("Тип {0} Время: {1:f3} СД: ", head.ATMI_Type, head.Takt / 1000.0);
                        for (int i = 0; i < words.Length; i++)
                        {
                            arrays_txt_file.Write("{0}:{1:X08} ", i, words[i]);
                            log_file.Write(" {0:X08}", words[i]);
                        }
                        arrays_txt_file.WriteLine();
                        log_file.WriteLine();
                    }

                    Parse_Array(template, tt_file, bin_file, csv_file, write_csv_file, sign_file, words, write_subparams_to_tt, check_time_overflows, true, head.ATMI_Type);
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
