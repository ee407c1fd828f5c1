/*
 * Decodes a recorded data file for terminal 25 into a tt stream of parameter records, with
 * optional bin, csv, signal-change log and raw frame dumps. Convert skips the file header, reads
 * fixed 82-byte frames and hands each one to Parse_Kadr_MKO. Parse_Kadr_MKO filters frames by
 * format, terminal and subaddress, checks the checksum with KS_Ok, picks a template array from the
 * first data word, and extracts its variables, bits and bit sets. Parse_Kadr_MKO fills _used_heads
 * across all frames, so Convert writes the tt header only after the last frame, either through a
 * temporary file or while slicing the body into parts.
 */
using cs_converter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Конвертер для БЦВС
/// </summary>
public class BSU506_BCVS : Converter_Base_MKO
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="src_file_name">Имя файла dat, который нужно расшифровать. Имя должно быть полностью сформированным и существующим.</param>
    /// <param name="tfd_file_name">Имя файла tfd, который используется для конвертирования. Имя должно быть полностью сформированным и существующим.</param>
    /// <param name="erfd_file_name">Имя файла erfd, который используется для конвертирования. Имя должно быть полностью сформированным и существующим.</param>
    /// <param name="tt_file_name">Имя результирующего файла tt.</param>
    /// <param name="is_amk_tmi">True, если файл с АМК-ТМИ, false - для файла с КРС.</param>
    /// <param name="ignore_ks_errors">True, если игнорировать ошибки контрольной суммы.</param>
    /// <param name="slice_tt">True, если результирующие файлы порезать по 250 Мб(при затрагивании этого предела резка происходит в конце текущего кадра).</param>
    /// <param name="tt_with_comments">True, если сгенерировать TT с именами и комментариями.</param>
    public BSU506_BCVS(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, Boolean is_amk_tmi = false, Boolean ignore_ks_errors = false, Boolean slice_tt = false, Boolean tt_with_comments = true)
            : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        // Only frames whose terminal number equals 25 are decoded by Parse_Kadr_MKO and written to
        // the parse protocol.
        _abonent = 25;
    }

    /// <summary>
    /// Расшифровывает кадры из файла dat и выводит информацию в файл tt.
    /// </summary>
    /// <param name="write_subparams_to_tt"> true - записывать параметры, входящие в состав слов, в выходной файл; false - не записывать параметры, входящие в состав слов, в выходной файл.</param>
    /// <param name="write_csv_file">true - сформировать файл csv с параметрами, false - не формировать.</param>
    /// <param name="write_arrays_file">true - сформировать файл arrays.txt, содержащий побитовую информацию обо всех приходящих кадрах; false - не формировать.</param>
    /// <param name="check_time_overflows">true - проверять переполнения миллисекунд времени в слове КРС/АМК; false - не проверять переполнения миллисекунд времени в слове КРС/АМК.</param>
    /// <param name="write_bin_file">true - сгенерировать файл bin, false - не генерировать файл bin</param>
    /// <param name="only_bin_file">true - сгенерировать только файл bin, false - генерировать и tt и bin файлы</param>
    public override void Convert(Boolean write_subparams_to_tt, Boolean write_csv_file, Boolean write_arrays_file, Boolean check_time_overflows, Boolean write_bin_file = true, bool only_bin_file = false)
    {
        // These are reset on every call, but _good_ks, _bad_ks and _used_heads are not reset in
        // this method.
        _decoded_kadrs = 0;
        _write_bin_file = write_bin_file;
        _only_bin_file = only_bin_file;

        #region Открытие файлов
        // Чтение шаблона
        Template_XML sh;
        try
        {
            // The template supplies the arrays keyed by number and the bit layout of each
            // variable, and later writes the tt header and the .shbl file.
            sh = new Template_XML(_tfd_file_name, _erfd_file_name, null);
        }
        catch (System.Exception ex)
        {
            throw ex;
        }
        // Код для записи в результирующий файл
        TT tt = new TT(_tt_file_name);

        // Чтение кадра
        Byte[] kadr_data = new Byte[82];
        #endregion

        // Each output stream below is created only when its flag asks for it, so later code must
        // check the same flag or null before using it.
        using (FileStream f_dat = new FileStream(_src_file_name, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            FileStream f_out = null;
            if (_only_bin_file == false)
            {
                // f_out receives only the record body at first; the header is prepended after all
                // frames are parsed, because it lists only the variables collected in _used_heads.
                f_out = new FileStream(_tt_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            }

            FileStream bin_file = null;
            if (_write_bin_file == true)
            {
                bin_file = new FileStream(_bin_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            }

            StreamWriter sign_writer = null;
            if (_only_bin_file == false)
            {
                // sign_writer is the log of signal changes; it is null when only the bin file is
                // wanted.
                sign_writer = new StreamWriter(_sign_txt_file_name, false, Text_Files_Encoding);
            }

            StreamWriter csv = null;
            if (write_csv_file == true)
            {
                // Each later row starts with the frame time and its seconds, followed by the six
                // fields built in Parse_Kadr_MKO.
                csv = new StreamWriter(_csv_file_name, false, Text_Files_Encoding);
                csv.WriteLine("\"Время\";\"Время сек.\";\"Название\";\"Значение\";\"Значение (исходное)\";\"Слово массива\";\"Комментарий\";\"Масштаб\"");
            }

            StreamWriter arrays = null;
            StreamWriter shablon_arrays = null;
            if (write_arrays_file == true)
            {
                // arrays gets a hex dump of every frame read, while shablon_arrays gets only
                // frames that pass the same format, terminal and subaddress filter as
                // Parse_Kadr_MKO.
                arrays = new StreamWriter(_arrays_txt_file_name, false, Text_Files_Encoding);
                shablon_arrays = new StreamWriter(_log_file_name, false, Text_Files_Encoding); // Файл содержит протокол разбора кадров.
            }

            #region Проход по кадрам
            Log.Write("Начало обработки");
            Int32 all_count = 0;
            // Пропуск заголовка файла
            Byte[] print_data0 = new Byte[4096];
            Byte[] print_data1 = new Byte[660];
            // The header is skipped as 4096 bytes followed by two 660-byte blocks, 5416 bytes in
            // total; the second buffer is reused, and the counts returned by Read are not checked.
            f_dat.Read(print_data0, 0, print_data0.Length);
            f_dat.Read(print_data1, 0, print_data1.Length);
            f_dat.Read(print_data1, 0, print_data1.Length);
            // Frames are read in fixed 82-byte records; a short final record is not a frame.
            while (f_dat.Position < f_dat.Length)
            {
                if (f_dat.Read(kadr_data, 0, kadr_data.Length) < kadr_data.Length)
                    break;
                all_count++;

                Storage_Kadr kadr = new Storage_Kadr(kadr_data);
                if (_is_amk_tmi == true)
                {
                    // In AMK mode the first frame's message seconds become the base that
                    // UpdateForAMK applies to that frame and every following one.
                    if (all_count == 1)
                    {
                        _amk_sec_0 = kadr.MessTime_Sec;
                    }
                    kadr.UpdateForAMK(_amk_sec_0);
                }

                // Parse_Kadr_MKO writes straight to the open streams; in bin-only mode f_out and
                // sign_writer are null, and it checks both.
                Parse_Kadr_MKO(sh, f_out, bin_file, csv, write_csv_file, sign_writer, kadr, write_subparams_to_tt, check_time_overflows);

                #region Заполнение файла arrays.txt
                //Значение БК из массива
                if (write_arrays_file == true)
                {
                    StringBuilder sb = new StringBuilder();
                    for (Int32 iter = 0; iter < kadr.DozuBuff.Length; iter++)
                    {
                        // Each word is printed as a right-aligned two-digit index and four hex
                        // digits, so word 3 holding 0x00AB gives "  3:00AB".
                        sb.AppendFormat(" {0,2}:{1:X04}", iter, kadr.DozuBuff[iter]);
                    }
                    string res = sb.ToString();
                    arrays.Write("{0:G} ({1,8:f2}) {2:X4} {3} {4} СД:{5}\n", kadr.KadrTime, kadr.KadrTime.TotalSeconds, kadr.StatusWord, kadr.StatusWord_Str, kadr.KS, res);
                    if (kadr.MKO_Format == 1 && kadr.Abonent == _abonent && (kadr.Podadres >= 1 && kadr.Podadres <= 8))
                    {
                        // The array number shown here comes from the low six bits of DozuBuff[1].
                        // The + or - shows the KS_Ok result whatever _ignore_ks_errors is set to.
                        shablon_arrays.Write("{0:G} ({1,8:f2})" +
                            " Подадр:{2,-2} Мас:{3,-2} ДКС {4} СД:{5}\n",
                            kadr.KadrTime,
                            kadr.KadrTime.TotalSeconds,
                            kadr.Podadres,
                            kadr.DozuBuff[1] & 0x3F,
                            KS_Ok(kadr) ? "+" : "-",
                            res
                        );
                    }
                }
                #endregion
            }
            // all_count counts every full 82-byte frame read, and _decoded_kadrs counts only
            // frames matched to a template array. The gap covers filtered frames, rejected
            // bad-checksum frames and unknown-array frames.
            Log.Write("Всего просмотрено кадров: " + all_count);
            Log.Write("Всего разобрано кадров: " + _decoded_kadrs);
            Log.Write("Кадров с хорошей контрольной суммой: " + _good_ks);
            Log.Write("Кадров с плохой контрольной суммой: " + _bad_ks);
            Log.Write("Всего найдено параметров и субпараметров: " + _used_heads.Count);
            #endregion

            if (write_csv_file == true)
            {
                csv.Flush();
                csv.Close();
            }

            #region Закрытие файлов
            if (write_arrays_file == true)
            {
                arrays.Flush();
                arrays.Close();
                shablon_arrays.Flush();
                shablon_arrays.Close();
            }

            if (_only_bin_file == false)
            {
                // f_out is flushed but kept open, so its body can be read back from position 0 for
                // the header rewrite or for slicing.
                f_out.Flush();
                sign_writer.Flush();
                sign_writer.Close();

                const Int64 CSV_LIMIT = 262144000; // 250 Мб
                // Without slicing, the size limit is ignored. With slicing, a body of at most
                // 262144000 bytes (250 MiB) is still written as a single file.
                if (_slice_tt == false || f_out.Length <= CSV_LIMIT)
                {
                    #region Перезапись заголовка
                    // The header and body are assembled in tmp.tt in the application base
                    // directory, and that file then replaces the original tt.
                    string tmp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp.tt");
                    using (FileStream outp = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        sh.Write_Head_Used(outp, _used_heads, _tt_with_comments);
                        outp.Flush();
                        f_out.Position = 0;
                        // CopyTo reads from position 0 to the end, appending the whole record body
                        // after the freshly written header.
                        f_out.CopyTo(outp);
                        outp.Flush();
                        f_out.Close();
                        outp.Flush();
                        outp.Close();

                        // f_out has to be closed before the original tt is deleted and replaced by
                        // the temporary file.
                        File.Delete(_tt_file_name);
                        File.Move(tmp, _tt_file_name);
                    }
                    #endregion
                }
                else
                {
                    #region Разделение файла
                    // The part count is the body length divided by the limit, rounded up: a
                    // 600000000-byte body gives about 2.29, so three parts.
                    Int32 lim_num = (Int32)Math.Ceiling(f_out.Length / (CSV_LIMIT * 1.0));
                    f_out.Position = 0;

                    String dn = Path.GetDirectoryName(_tt_file_name);
                    String fn = Path.GetFileNameWithoutExtension(_tt_file_name);
                    for (Int32 iter = 0; iter < lim_num; iter++)
                    {
                        // Parts are named after the tt file with a 1-based suffix in the same
                        // directory, so out.tt becomes out_1.tt, out_2.tt and so on.
                        String outfn = Path.Combine(dn, fn + "_" + (iter + 1) + ".tt");
                        using (FileStream outp = new FileStream(outfn, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            // Every part gets its own full header, built from the used heads of
                            // the whole run.
                            sh.Write_Head_Used(outp, _used_heads, _tt_with_comments);
                            Int64 cur_size = 0;
                            // Data is copied one CopyTTRec call at a time. The loop stops once the
                            // copied total passes the limit or a call copies nothing, so a part
                            // can exceed the limit by its last copied amount.
                            do
                            {
                                Int64 now = CopyTTRec(f_out, outp);
                                cur_size += now;
                                if (now == 0)
                                    break;
                            } while (cur_size <= CSV_LIMIT);
                            outp.Flush();
                            outp.Close();
                        }
                    }
                    f_out.Close();
                    // Удаление исходного tt
                    File.Delete(_tt_file_name);
                    #endregion
                }
            }

            if (_write_bin_file == true)
            {
                bin_file.Flush();
                bin_file.Close();
                // The .shbl file is written from the template next to the bin file, after the bin
                // stream is closed.
                sh.Write_Shbl(_bin_file_name + ".shbl");
            }
            #endregion
        }
    }

    /// <summary>
    /// Records for the frame are first collected in lists and written only after every word is
    /// processed, so they all carry the same frame time.
    /// </summary>
    private void Parse_Kadr_MKO(Template_XML template, Stream tt_stream, Stream bin_stream, System.IO.TextWriter tt_csv, Boolean write_csv_file, System.IO.TextWriter sign_writer, Storage_Kadr kadr, Boolean write_subparams_to_tt, Boolean check_time_overflows)
    {
        // Only format 1 frames from this terminal with subaddress 1 to 8 are decoded; any other
        // frame leaves every counter unchanged.
        if (kadr.MKO_Format != 1) return;
        if (kadr.Abonent != _abonent) return;
        if (kadr.Podadres < 1 || kadr.Podadres > 8) return;

        // Проверка контрольной суммы
        if (KS_Ok(kadr) == false)
        {
            // A bad checksum is always counted, but the frame is still decoded only when
            // _ignore_ks_errors is set.
            _bad_ks += 1;
            bool can_continue = _ignore_ks_errors;
            if (can_continue == false) return;
        }
        else
        {
            _good_ks += 1;
        }

        UInt16[] data = kadr.GetData();
        // The low six bits of the first data word select the template array, giving numbers 0 to
        // 63; for example, 0x1C05 selects array 5.
        Int32 bcs_num = (int)(data[0] & 0x003F);
        XML_Array bcs_array;
        // Проверка на существование БЦВС в перечне БЦВС
        if (!template.Arrays_Dictionary_Number.TryGetValue(bcs_num, out bcs_array))
        {
            // Each unknown array number is recorded once, and the frame is dropped without
            // counting as decoded.
            if (_not_founded_in_shablon_arrays.Contains(bcs_num) == false)
            {
                _not_founded_in_shablon_arrays.Add(bcs_num);
            }
            return;
        }
        _decoded_kadrs += 1;

        List<Converter_Base.Data> tt_data = new List<Converter_Base.Data>();
        List<string> csv_sb = new List<string>();
        List<string> sign_sb = new List<string>();

        XML_Var pass_var = null;
        // Each word's template entries are handled in turn. A variable whose bits continue in the
        // next word is completed here, and its entry in the next word is then skipped through
        // pass_var.
        for (int iter = 0; iter < data.Length; iter++)
        {
            // Найденные вхождения для данного слова
            List<XML_Array_Word> bcs_current = bcs_array[iter];

            // перебор по параметрам
            foreach (XML_Array_Word bcs_one in bcs_current)
            {
                XML_Var curr = bcs_one.Var;

                if (_used_heads.Contains(curr) == false)
                {
                    _used_heads.Add(curr);
                }
                // The previous word already supplied this variable's low part, so its entry in this
                // word is consumed without output.
                if (curr == pass_var)
                {
                    pass_var = null;
                    continue;
                }
                // two - 1 is a mask of Qntt ones: the field at bit Beg is extracted and moved to
                // Var_beg. For example, word 0x0A00 with Beg 8, Qntt 4 and Var_beg 16 gives 0xA,
                // then 0xA0000.
                UInt32 two = (UInt32)Math.Pow(2, bcs_one.Qntt);
                UInt32 res_val = (((UInt32)data[iter]) >> bcs_one.Beg) & (two - 1);
                res_val = res_val << bcs_one.Var_beg;

                // An entry for the same variable in the next word is ORed in unshifted as the low
                // part: next word 0x1234 with Beg 0 and Qntt 16 turns 0xA0000 into 0xA1234.
                List<XML_Array_Word> next = bcs_array[iter + 1];
                foreach (XML_Array_Word p in next)
                {
                    if (bcs_one.Var == p.Var)
                    {
                        two = (UInt32)Math.Pow(2, p.Qntt);
                        res_val = res_val | ((((UInt32)data[iter + 1]) >> p.Beg) & (two - 1));
                        pass_var = curr;
                    }
                }
                #region Вывод параметра
                Converter_Base.Data tt_rec = new Converter_Base.Data();
                tt_rec.ID = curr.ID;
                // The payload is curr.Size / 8 bytes of res_val, least significant byte first, and
                // size adds 8 to it. A 16-bit variable holding 0xA1B2 gives data {0xB2, 0xA1} and
                // size 10.
                Int32 size = curr.Size / 8;
                tt_rec.size = (UInt16)(size + 8);
                tt_rec.data = new byte[size];
                for (Int32 size_iter = 0; size_iter < size; size_iter++)
                {
                    tt_rec.data[size_iter] = (Byte)((res_val >> (8 * size_iter)) & 0x000000FF);
                }
                // value is the Bin_Value result scaled by the variable's Coeff, while data keeps
                // the raw bits.
                tt_rec.value = Bin_Value(res_val, curr) * curr.Coeff;
                tt_data.Add(tt_rec);
                if (write_csv_file == true)
                {
                    // The raw column shows the combined res_val but the word column shows only the
                    // current word, so the two differ for a variable that spans two words.
                    csv_sb.Add(
                    // Имя параметра
                        String.Format("\"{0}\";\"{1}\";\"0x{2:X4}\";\"0x{3:X8}\";\"{4}\";{5}",
                            curr.Name,
                            Format_Value(res_val, curr),
                            res_val,
                            data[iter],
                            curr.Comment,
                            curr.Coeff)
                        );
                }
                #region Вывод субпараметра
                // Bits and bit sets are taken from the combined res_val, so their positions count
                // from bit 0 of the variable, not of the data word.
                if (curr.Bits.Count > 0 || curr.BitSets.Count > 0)
                {
                    #region Субпараметры - БИТЫ
                    foreach (XML_Var_Bit bit in curr.Bits)
                    {
                        UInt32 b_Var = (UInt32)((res_val >> bit.Index) & 0x01);
                        if (write_subparams_to_tt == true)
                        {
                            // Subparameters are added to _used_heads only when they are written to
                            // tt, so only then do they appear in the header.
                            if (_used_heads.Contains(bit) == false)
                            {
                                _used_heads.Add(bit);
                            }
                            tt_rec = new Converter_Base.Data();
                            tt_rec.ID = bit.ID;
                            size = 1;
                            tt_rec.size = (UInt16)(size + 8);
                            tt_rec.data = new byte[size];
                            for (Int32 size_iter = 0; size_iter < size; size_iter++)
                            {
                                tt_rec.data[size_iter] = (Byte)((b_Var >> (8 * size_iter)) & 0x000000FF);
                            }

                            tt_rec.value = b_Var;
                            tt_data.Add(tt_rec);
                        }
                        if (write_csv_file == true)
                        {
                            csv_sb.Add(
                            // Имя параметра
                                String.Format("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}",
                                    bit.Name,
                                    b_Var,
                                    String.Empty,
                                    String.Empty,
                                    String.Empty,
                                    String.Empty)
                                );
                        }
                        // A change is logged when the bit differs from its previous value. For a
                        // bit with no previous value, only a 1 is logged. Prev_Value is stored on
                        // the template bit, so it carries over between frames.
                        if (bit.Prev_Value.HasValue ? bit.Prev_Value.Value != b_Var : b_Var != 0)
                        {
                            sign_sb.Add(String.Format("{0}/{1} = {2} - (0x{3:X4}) {4}",
                                bit.Var.Name, bit.Index, b_Var, res_val, bit.Name));
                        }
                        bit.Prev_Value = b_Var;
                    }
                    #endregion
                    #region Субпараметры
                    foreach (XML_Var_BitSet bs in curr.BitSets)
                    {
                        UInt32 two_pow = (UInt32)Math.Pow(2, bs.Length);
                        // For example, Start 4 and Length 3 with res_val 0x0075 give (0x75 >> 4) &
                        // 7 = 7.
                        UInt32 bs_Var = (UInt32)((res_val >> bs.Start) & (two_pow - 1));
                        if (write_subparams_to_tt == true)
                        {
                            if (_used_heads.Contains(bs) == false)
                            {
                                _used_heads.Add(bs);
                            }
                            tt_rec = new Converter_Base.Data();
                            tt_rec.ID = bs.ID;
                            // The payload size is Length / 8 rounded up, so Length 10 gives two
                            // data bytes and a size of 10.
                            size = (int)Math.Ceiling(bs.Length / 8.0);
                            tt_rec.size = (UInt16)(size + 8);
                            tt_rec.data = new byte[size];
                            for (Int32 size_iter = 0; size_iter < size; size_iter++)
                            {
                                tt_rec.data[size_iter] = (Byte)((bs_Var >> (8 * size_iter)) & 0x000000FF);
                            }
                            tt_rec.value = bs_Var;
                            tt_data.Add(tt_rec);
                        }
                        string val_name;
                        // val_name is the text for bs_Var from the Values table, or empty when the
                        // table is empty or lacks that key. It feeds the csv comment column and
                        // the signal log.
                        if (bs.Values.Count > 0)
                        {
                            if (bs.Values.ContainsKey((int)bs_Var))
                            {
                                val_name = bs.Values[(int)bs_Var];
                            }
                            else
                            {
                                val_name = string.Empty;
                            }
                        }
                        else
                        {
                            val_name = string.Empty;
                        }
                        if (write_csv_file == true)
                        {
                            csv_sb.Add(
                            // Имя параметра
                                String.Format("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}",
                                    bs.Name,
                                    bs_Var,
                                    String.Empty,
                                    String.Empty,
                                    val_name,
                                    String.Empty)
                                );
                        }
                        // The change rule is the same as for bits, and the log shows the bit
                        // range: Start 4 with Length 3 prints 4-6.
                        if (bs.Prev_Value.HasValue ? bs.Prev_Value.Value != bs_Var : bs_Var != 0)
                        {
                            sign_sb.Add(String.Format("{0}/{1}-{2} = {3} - (0x{4:X4}) {5} - {6}",
                                bs.Var.Name, bs.Start, bs.Start + bs.Length - 1, bs_Var, res_val, bs.Name, val_name));
                        }
                        bs.Prev_Value = bs_Var;
                    }
                    #endregion
                }
                #endregion
                #endregion
            }
        }

        // Записываем все в файлы
        for (Int32 iter = 0; iter < tt_data.Count; iter++)
        {
            // Time is set here, as the seconds of the frame time, just before each record is
            // serialised.
            tt_data[iter].time = (float)kadr.KadrTime.TotalSeconds;
            Byte[] tmp = tt_data[iter].Get_Data();
            // tt records are written only when f_out exists, and bin records whenever bin output
            // is on, independently of tt.
            if (tt_stream != null)
            {
                tt_stream.Write(tmp, 0, tmp.Length);
            }
            if (_write_bin_file == true)
            {
                Byte[] bin_data = tt_data[iter].Get_Bin_Data();
                bin_stream.Write(bin_data, 0, bin_data.Length);
            }
        }

        for (Int32 iter = 0; iter < csv_sb.Count; iter++)
        {
            // Each buffered row is prefixed with the frame time and its seconds; the list stays
            // empty unless csv output is on.
            tt_csv.WriteLine("\"{0:G}\";\"{1}\";{2}", kadr.KadrTime, kadr.KadrTime.TotalSeconds, csv_sb[iter]);
        }

        if (sign_writer != null)
        {
            for (Int32 iter = 0; iter < sign_sb.Count; iter++)
            {
                sign_writer.WriteLine("{0:G} ({1,-8:f2}) | {2}", kadr.KadrTime, kadr.KadrTime.TotalSeconds, sign_sb[iter]);
            }
        }
    }

    /// <summary>
    /// The 16-bit sum of all data words wraps on overflow and must equal 0x5555. For example,
    /// 0x5000 plus 0x0555 passes, and so does a sum of 0x15555, which wraps to 0x5555.
    /// </summary>
    protected override Boolean KS_Ok(Storage_Kadr kadr)
    {
        UInt16[] data = kadr.GetData();
        UInt16 contr_sum = 0;
        Int32 lenn = data.Length;
        for (Int32 iter = 0; iter < lenn; iter++)
        {
            contr_sum += data[iter];
        }
        return contr_sum == 0x5555;
    }
}
