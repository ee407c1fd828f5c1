/*
 * Converts a GROM SPNM recording by reading the source file in fixed 160-byte frames and taking 16
 * consecutive 32-bit words from each. Each frame's words go straight to the base class's
 * Parse_Array as one complete array, so no state is carried between frames except the running
 * frame counter and the diagnostic array number. When write_arrays_file is set, every word is also
 * decoded into a log file and a one-line-per-array text file. After the last frame, the CSV and
 * diagnostic writers are closed and Write_Head_And_Close finishes the TT and optional binary
 * output.
 */
using System;
using cs_converter;
using System.Collections.Generic;
using System.IO;
using System.Linq;


/// <summary>
/// Конвертер для выходных файлов прибора ГРОМ (СПНМ №067)
/// </summary>
public class GROM_SPNM : Converter_Base
{
    /// <summary>
    /// Конвертер для выходных файлов прибора ГРОМ (СПНМ №067)
    /// </summary>
    ///  <param name = "src_file_name" > Исходный файл</param>
    ///  <param name = "tfd_file_name" > Имя файла шаблона, этот параметр может быть либо именем XML-файла с шаблоном, либо строкой с базаовым адресом ООВ</param>
    ///  <param name = "tt_file_name" > Имя выходного файла ТТ</param>
    ///  <param name = "slice_tt" > Разбивать ли выходной файл на порции по 10 секунд, что бы указатель времени в нём обнулялся, так как он того требует</param>
    ///  <param name = "tt_with_comments" > Сохранить как комментарии к созданному файлу ТТ отладочную информацию - какие параметры декодированы из этого источника</param>
    public GROM_SPNM(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool slice_tt = false, bool tt_with_comments = true) : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, slice_tt, tt_with_comments) { }
    
    /// <summary>
    /// Tests bits 3 through 11 of the value and adds one failure name per set bit, in ascending bit
    /// order, joined by ", ". Zero, or a value with only bits 0-2 set, gives an empty string; for
    /// example 0x18 gives "Отказ СУ, Отказ БИНС".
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
    /// The template is built before any file is opened, so a template error throws before the TT,
    /// binary or text outputs are created or truncated.
    /// </summary>
    public override void  Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file, bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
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
        
        // One frame is 160 bytes, of which only 16 words (64 bytes) are decoded.
        byte[] kadr = new byte[160];
        uint[] words = new uint[16];
        List<uint> kadr_arrays = new List<uint>();
        uint up_kadr, word, adr, data, arr_num, per, up;
        uint tec_array = 0;
        uint arr7_mode, arr7_num, arr7_per;
        uint arr23_t_vkl, arr23_bsu_mode, arr23_kssu;
        string comment;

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
                    // A short final frame is dropped whole, so kadr_num counts only complete
                    // frames.
                    if (src_file.Read(kadr, 0, kadr.Length) < kadr.Length)
                        break;
                    kadr_num++;

                    // Words come from byte offsets 8 to 71 (i = 2..17) in the machine's byte
                    // order. Bytes 0-7 and 72-159 are not used, and zero words are kept rather
                    // than skipped.
                    for (int i = 2; i < 18; i++)
                    {
                        words[i-2] = BitConverter.ToUInt32(kadr, i * 4);
                    }
                    if (write_arrays_file)
                    {
                        log_file.WriteLine("Кадр №{0}", kadr_num);
                        kadr_arrays.Clear();
                        for (int i = 0; i < words.Length; i++)
                        {
                            word = words[i];
                            // Word layout: bits 0-7 are the address, 8-14 the data, 15-30 the
                            // variable part (per) and bit 31 the flag shown as up.
                            adr = word & 0xff;
                            data = (word & 0x00007f00) >> 8;
                            per = (word & 0x7fff8000) >> 15;
                            up = (word & 0x80000000) >> 31;
                            comment = "";
                            // In the address-1 word, per bits 0-2 give the mode, bits 3-7 the
                            // array number and bits 8-13 the variable part. For example, per =
                            // 0x0119 gives mode 1 (Выставка), array 3 and variable part 1. Mode
                            // values above 2 print as plain numbers.
                            if (adr == 1)
                            {
                                arr7_mode = per & 0x07;
                                arr7_num = (per & 0x000000f8) >> 3;
                                arr7_per = (per & 0x003f00) >> 8;
                                comment = String.Format("Тип режима: {0} Массив №{1} Переменная часть: {2}", (Mode_Type)arr7_mode, arr7_num, arr7_per);
                                tec_array = arr7_num;
                            }
                            else if (adr == 2)
                            {
                                // t_vkl counts 0.02-second ticks, so a field value of 500 prints
                                // as 10.00 sec.
                                arr23_t_vkl = (word & 0x7fff8000) >> 15;
                                comment = String.Format("t_vkl: {0:f2} сек.", (arr23_t_vkl * 0.02));
                            }
                            else if (adr == 0x11)
                            {
                                // The low two bits of per pick the BSU mode, and the whole of per
                                // goes to Parse_kssu, so its failure bits are word bits 18-26.
                                arr23_bsu_mode = per & 0x3;
                                comment = String.Format("Режим БСУ: {0} Признаки:[{1}]", (BSU_Mode)arr23_bsu_mode, Parse_kssu(per));
                            }
                            else
                            {
                                // Any other address takes its high nibble plus one, so 0x23 gives
                                // 3. tec_array is never reset, so words at addresses 2 and 0x11
                                // show the value from the previous word, even across frames.
                                tec_array = ((adr & 0xF0) >> 4) + 1;
                            }
                            if (!kadr_arrays.Contains(tec_array)) kadr_arrays.Add(tec_array);
                            log_file.WriteLine("{0:X8} {1:X2} {2:X2} {3:X4} {4} {6} {5}", word, adr, data, per, up, comment, tec_array);
                        }
                        log_file.WriteLine("Массивы в кадре: {0} Слов в кадре: {1}", String.Join(",", kadr_arrays), words.Length);
                    }
                    // The whole frame is treated as one finished array. Unlike assembly from
                    // scattered addresses, no check is made that the words belong together.
                    Parse_Array(template, tt_file, bin_file, csv_file, write_csv_file, sign_file, words, write_subparams_to_tt, check_time_overflows);

                    if (write_arrays_file)
                    {
                        // Assumes words[0] is the header word. Bits 15-22 hold the mode in the low
                        // three bits and the array number above them, and words[1] bits 15-30
                        // times 0.02 give t_vkl.
                        uint arr1_mode = (words[0] & 0x7F8000) >> 15;
                        arrays_txt_file.Write(String.Format("реж. {0} ТМ №{1,-2} ({2:X2}) t_vkl: {3:f2} СД: ", arr1_mode & 0x07, arr1_mode >> 3, arr1_mode, ((words[1] & 0x7FFF8000) >> 15) * 0.02));
                        for (int i = 0; i < words.Length; i++)
                        {
                            arrays_txt_file.Write("{0}:{1:X08} ", i, words[i]);
                            log_file.Write(" {0:X08}", words[i]);
                        }
                        arrays_txt_file.WriteLine();
                        log_file.WriteLine();
                    }
                    // Writes a blank line that separates frames in the log.
                    if (write_arrays_file) log_file.WriteLine();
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

                // Runs inside the sign_file using block, so the signature writer is still open
                // here, while the CSV and diagnostic writers are already closed.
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

}
