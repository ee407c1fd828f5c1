/*
 * Converts a binary record file into parameter output: a TT stream of typed records headed by the
 * parameters seen, an optional binary file with its template sidecar, an optional CSV table, a
 * text log of bit and bit-field changes, and optional raw-word dumps. Convert loads the template,
 * skips a fixed leading block, reads fixed 82-byte records and hands each to Parse_Kadr_MKO.
 * Parse_Kadr_MKO filters by format, abonent and checksum, maps the subaddress to a template array
 * and cuts each data word into parameters. It fills the shared _used_heads list and the checksum
 * counters, which Convert reads only after the loop, when it prepends the header and renames or
 * splits the TT file. Subclasses fix the abonent and supply the checksum rule and the array
 * labels.
 */
using System;
using cs_converter;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;


/// <summary>
/// Shared conversion pipeline for MKO records. Its own Get_Array_Name and KS_Ok throw
/// NotImplementedException, and Parse_Kadr_MKO calls KS_Ok for every kadr that passes the format
/// and abonent filters, so a conversion only completes through a subclass that overrides both.
/// </summary>
public class Converter_Base_MKO : Converter_Base
{
    /// <summary>
    /// Checksum counters, reset at the start of each Convert run and reported in the log after the
    /// loop. Only kadrs that pass the format and abonent filters are counted, so their sum can be
    /// smaller than the number of records read.
    /// </summary>
    protected UInt64 _bad_ks = 0;
    protected UInt64 _good_ks = 0;
    /// <summary>
    /// Abonent that a kadr must carry to be decoded; -1 here, and each subclass sets its own value
    /// in its constructor.
    /// </summary>
    protected int _abonent = -1;
    /// <summary>
    /// When set, Convert rebases every kadr's time with UpdateForAMK against the seconds value of
    /// the first record.
    /// </summary>
    protected bool _is_amk_tmi = false;
    /// <summary>
    /// When set, kadrs whose checksum fails are still decoded; they are counted in _bad_ks either
    /// way.
    /// </summary>
    protected bool _ignore_ks_errors = false;
    /// <summary>
    /// Seconds value taken from the first record of a run when _is_amk_tmi is set; it is
    /// overwritten at the start of each run rather than reset.
    /// </summary>
    protected UInt32 _amk_sec_0 = 0;

    /// <summary>
    /// Stores only the two MKO-specific flags; the file names and TT options go to the base
    /// constructor.
    /// </summary>
    public Converter_Base_MKO(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true)
        : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, slice_tt, tt_with_comments)
    {
        _is_amk_tmi = is_amk_tmi;
        _ignore_ks_errors = ignore_ks_errors;
    }

    /// <summary>
    /// Runs one full pass over the source file. Outputs are opened by flag: TT and the change log
    /// unless only_bin_file, the binary file if write_bin_file, and CSV and the arrays/log pair by
    /// their own flags. Decoded TT records go into _tt_file_name without a header during the pass;
    /// the header depends on _used_heads, which is complete only after the last kadr, so it is
    /// added afterwards.
    /// </summary>
    public override void Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file, bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
    {
        _decoded_kadrs = 0;
        _write_bin_file = write_bin_file;
        _only_bin_file = only_bin_file;

        // The template is loaded first, so a bad template file fails before any output file is
        // created or truncated.
        Template_XML template = null;
        try
        {
            template = new Template_XML(_tfd_file_name, _erfd_file_name, null);
        }
        catch (Exception ex)
        {
            throw ex;
        }

        // One source record is exactly 82 bytes; the same buffer is refilled for every record.
        byte[] buff_rec = new byte[82];

        using (var stream_src = new FileStream(_src_file_name, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            FileStream stream_tt = null;
            if (!_only_bin_file)
                stream_tt = new FileStream(_tt_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

            FileStream stream_bin = null;
            if (_write_bin_file)
                stream_bin = new FileStream(_bin_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

            StreamWriter writer_txt_msg = null;
            if (!_only_bin_file)
                writer_txt_msg = new StreamWriter(_sign_txt_file_name, false, Text_Files_Encoding);

            StreamWriter writer_csv = null;
            if (write_csv_file)
            {
                writer_csv = new StreamWriter(_csv_file_name, false, Text_Files_Encoding);
                writer_csv.WriteLine(@"""Время"";""Время сек."";""Название"";""Значение"";""Значение (исходное)"";""Слово массива"";""Комментарий"";""Масштаб""");
            }

            StreamWriter writer_arrays = null;
            StreamWriter writer_log = null;
            if (write_arrays_file)
            {
                writer_arrays = new StreamWriter(_arrays_txt_file_name, false, Text_Files_Encoding);
                writer_log = new StreamWriter(_log_file_name, false, Text_Files_Encoding);
            }

            Log.Write("Начало обработки");

            int kadrs_count = 0;
            _bad_ks = 0;
            _good_ks = 0;

            byte[] zond_buff = new byte[4096];
            byte[] tmp_buff = new byte[660];

            // The first 4096 + 660 + 660 = 5416 bytes of the source are read and discarded before
            // the record loop; their contents are not used afterwards.
            stream_src.Read(zond_buff, 0, zond_buff.Length);

            stream_src.Read(tmp_buff, 0, tmp_buff.Length);
            stream_src.Read(tmp_buff, 0, tmp_buff.Length);

            // Length is read once; the loop compares Position against it after each full 82-byte
            // read.
            var file_len = stream_src.Length;
            while (stream_src.Position < file_len)
            {
                // The loop runs while Position is below Length. A trailing partial record is not
                // decoded.
                if (stream_src.Read(buff_rec, 0, buff_rec.Length) < buff_rec.Length)
                    break;
                // kadrs_count counts every full record read, whether or not it is later decoded;
                // the log reports it beside _decoded_kadrs.
                kadrs_count++;

                var kadr = new Storage_Kadr(buff_rec);

                if (_is_amk_tmi)
                {
                    // Only the first record of the run sets the base, so in AMK mode every kadr,
                    // the first included, is shifted relative to that one value.
                    if (kadrs_count == 1)
                        _amk_sec_0 = kadr.MessTime_Sec;

                    kadr.UpdateForAMK(_amk_sec_0);
                }
    
                // All decoding and all writing to the TT, binary, CSV and change-log outputs
                // happens inside Parse_Kadr_MKO; the arrays dump below does not depend on its
                // filters.
                Parse_Kadr_MKO(_abonent, template, stream_tt, stream_bin, writer_csv, write_csv_file, writer_txt_msg, kadr, write_subparams_to_tt, check_time_overflows);

                if (write_arrays_file)
                {
                    // Dumps every record, decoded or not, as index:word pairs with four hex
                    // digits; for example word 3 holding 0x1A2B becomes "  3:1A2B".
                    var sb = new StringBuilder();
                    for (int i = 0; i < kadr.DozuBuff.Length; i++)
                    {
                        sb.AppendFormat(" {0,2}:{1:X04}", i, kadr.DozuBuff[i]);
                    }
                    string buff_data = sb.ToString();

                    writer_arrays.Write("{0:G} ({1,8:f2}) {2:X4} {3} {4} СД:{5}\n", kadr.KadrTime, kadr.KadrTime.TotalSeconds, kadr.StatusWord, kadr.StatusWord_Str, kadr.KS, buff_data);

                    // The log file gets a line only for kadrs whose format/subaddress pair the
                    // subclass labels, and that line carries a + or - from KS_Ok.
                    var array_name = Get_Array_Name(kadr);
                    if (!string.IsNullOrEmpty(array_name))
                    {
                        var is_ok = KS_Ok(kadr) ? '+' : '-';
                        writer_log.Write("{0:G} ({1,8:f2}) {2:X4} {3} {4} KS_Ok:{5} {6} СД:{7}\n", kadr.KadrTime, kadr.KadrTime.TotalSeconds, kadr.StatusWord, kadr.StatusWord_Str, kadr.KS, is_ok, array_name, buff_data);
                    }
                }
            }

            // Summary counts go to the application log; _used_heads.Count includes bits and
            // bit-fields only when they were written to TT.
            Log.Write("Всего просмотрено кадров: " + kadrs_count);
            Log.Write("Всего разобрано кадров: " + _decoded_kadrs);
            Log.Write("Кадров с хорошей контрольной суммой: " + _good_ks);
            Log.Write("Кадров с плохой контрольной суммой: " + _bad_ks);
            Log.Write("Всего найдено параметров и субпараметров: " + _used_heads.Count);

            // Writers are closed only for the outputs that were opened, following the same flags
            // used to open them.
            if (write_csv_file)
            {
                writer_csv.Flush();
                writer_csv.Close();
            }

            if (write_arrays_file)
            {
                writer_arrays.Flush();
                writer_arrays.Close();
                writer_log.Flush();
                writer_log.Close();
            }

            // The TT stream must be flushed before its length is tested and before it is rewound
            // and copied.
            if (!_only_bin_file)
            {
                stream_tt.Flush();
                writer_txt_msg.Flush();
                writer_txt_msg.Close();

                // Slicing limit of 250 MiB, that is 262,144,000 bytes of headerless TT data.
                long max_length = 250 * 1024 * 1024;
                // Without slicing, or when the data fit, the header is written to tmp.tt in the
                // application directory, the data are appended after it, and that file then
                // replaces the original TT file.
                if (_slice_tt == false || stream_tt.Length <= max_length)
                {
                    var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp.tt");
                    using (var stream_1 = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        template.Write_Head_Used(stream_1, _used_heads, _tt_with_comments);
                        stream_1.Flush();

                        // Rewinding is required because the stream's position sits at its end
                        // after the decoding pass.
                        stream_tt.Position = 0;
                        stream_tt.CopyTo(stream_1);
                        stream_1.Flush();

                        // Both streams are closed before the delete and move, which act on the
                        // same files.
                        stream_tt.Close();
                        stream_1.Flush();
                        stream_1.Close();
                        File.Delete(_tt_file_name);
                        File.Move(path, _tt_file_name);
                    }
                }
                else
                {
                    // Number of slice files; for example 600 MiB of data over a 250 MiB limit
                    // gives ceil(2.4) = 3 files.
                    int slices_count = (int)Math.Ceiling(stream_tt.Length / (double)(max_length));
                    stream_tt.Position = 0;
                    string path = Path.GetDirectoryName(_tt_file_name);
                    var filename = Path.GetFileNameWithoutExtension(_tt_file_name);
                    for (int i = 0; i < slices_count; i++)
                    {
                        // Slices are named after the TT file with _1, _2 and so on appended, in
                        // the same folder; the unsliced TT file is deleted after the loop.
                        var path_1 = Path.Combine(path, filename + "_" + (i + 1) + ".tt");
                        using (var stream_1 = new FileStream(path_1, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            // Each slice gets its own copy of the same header, then whole records
                            // from the shared source position, so each slice continues where the
                            // previous one stopped.
                            template.Write_Head_Used(stream_1, _used_heads, _tt_with_comments);
                            long bytes_count = 0;
                            long copied_bytes = 0;
                            // CopyTTRec's return value is added to the slice total; a zero return
                            // ends the slice, and otherwise copying stops only after the total
                            // exceeds max_length, so a slice can run past the limit by its last
                            // record.
                            do
                            {
                                copied_bytes = CopyTTRec(stream_tt, stream_1);
                                bytes_count += copied_bytes;
                            } while (copied_bytes != 0 && bytes_count <= max_length);

                            stream_1.Flush();
                            stream_1.Close();
                        }
                    }

                    stream_tt.Close();
                    File.Delete(_tt_file_name);
                }
            }

            if (_write_bin_file)
            {
                stream_bin.Flush();
                stream_bin.Close();

                // The template sidecar is written beside the binary file under its full name with
                // .shbl appended, so a file x gets x.shbl.
                template.Write_Shbl(_bin_file_name + ".shbl");
            }
        }
    }

    /// <summary>
    /// Returns a three-character label for kadrs that belong in the log file, or null to leave them
    /// out; overrides decide which format/subaddress pairs get a label.
    /// </summary>
    protected virtual string Get_Array_Name(Storage_Kadr kadr)
    {
        throw new NotImplementedException("Метод Get_Array_Name не реализован");
    }

    /// <summary>
    /// Checksum test used both for filtering in Parse_Kadr_MKO and for the +/- mark in the log
    /// file; subclasses must supply it.
    /// </summary>
    protected virtual bool KS_Ok(Storage_Kadr kadr)
    {
        throw new NotImplementedException("Метод KS_Ok не реализован");
    }

    /// <summary>
    /// Decodes one kadr into parameter records. It returns early, writing nothing, for a format
    /// other than 1 or 2, a foreign abonent, a failed checksum unless errors are ignored, or a
    /// subaddress with no template array. Otherwise it walks the data words, collects TT/binary
    /// records, CSV rows and change messages in lists, and writes them at the end, all stamped with
    /// the kadr time.
    /// </summary>
    protected virtual void Parse_Kadr_MKO(int abonent, Template_XML template, Stream tt_stream, Stream bin_stream, TextWriter tt_csv, bool write_csv_file, TextWriter sign_writer, Storage_Kadr kadr, bool write_subparams_to_tt, bool check_time_overflows)
    {
        var format = kadr.MKO_Format;
        if (format != 1 && format != 2)
            return;

        if (kadr.Abonent != _abonent)
            return;

        // With _ignore_ks_errors set, a bad kadr is counted in _bad_ks and then decoded like a
        // good one.
        if (!KS_Ok(kadr))
        {
            _bad_ks++;
            if (_ignore_ks_errors == false)
                return;
        }
        else
        {
            _good_ks++;
        }

        var com_data = kadr.GetData();

        // Template arrays are keyed by subaddress, with format 2 shifted by 32: format 1
        // subaddress 3 looks up key 3, while format 2 subaddress 3 looks up key 35.
        int podadres = kadr.Podadres + (kadr.MKO_Format == 2 ? 32 : 0);

        XML_Array array;
        // Each missing array key is remembered once in _not_founded_in_shablon_arrays; the kadr is
        // then dropped without being counted as decoded.
        if (template.Arrays_Dictionary_Number.TryGetValue(podadres, out array) == false)
        {
            if (!_not_founded_in_shablon_arrays.Contains(podadres))
                _not_founded_in_shablon_arrays.Add(podadres);

            return;
        }

        // Counted only after the checksum and template tests pass.
        _decoded_kadrs++;

        // skip carries a parameter from word i to word i+1; buff_rec holds the record currently
        // being built.
        XML_Var skip = null;
        Data buff_rec = null;

        // Outputs are gathered first and written after all words are processed, so each kadr's
        // output goes out as one block per writer.
        var data_list = new List<Data>();
        var csv_list = new List<string>();
        var signs_list = new List<string>();

        for (int i = 0; i < com_data.Length; i++)
        {
            // array[i] lists every parameter fragment held in word i; one word can carry several
            // fragments, each with its own bit range.
            var arr_word_list = array[i];
            foreach (var arr_word in arr_word_list)
            {
                var var = arr_word.Var;
                // A parameter joins the header list as soon as it appears in a decoded array, even
                // for the continuation fragment that skip passes over.
                if (!_used_heads.Contains(var))
                    _used_heads.Add(var);

                if (var == skip)
                {
                    skip = null;
                    continue;
                }

                // Math.Pow gives the mask size: Qntt 4 gives and_val 16 and mask 15. With Beg 8
                // and Var_beg 0, word 0xABCD yields (0xABCD >> 8) & 0xF = 0xB.
                UInt32 and_val = (UInt32)Math.Pow(2, arr_word.Qntt);
                UInt32 word_val = (((UInt32)com_data[i] >> arr_word.Beg) & (and_val - 1)) << arr_word.Var_beg;

                // A parameter whose bits continue into the next word has an entry for the same Var
                // there. That part is OR-ed into word_val here. skip then makes that entry be
                // passed over, so the continuation is not written a second time as its own record.
                var next_arr_word_list = array[i + 1];
                foreach (var next_arr_word in next_arr_word_list)
                {
                    if (arr_word.Var == next_arr_word.Var)
                    {
                        and_val = (UInt32)Math.Pow(2, next_arr_word.Qntt);
                        // Example: a low fragment with Qntt 16, Beg 0, Var_beg 0 on word 0x1234
                        // and a high fragment with Qntt 16, Beg 0, Var_beg 16 on next word 0x0001
                        // give word_val 0x00011234.
                        word_val |= (((UInt32)com_data[i + 1] >> next_arr_word.Beg) & (and_val - 1)) << next_arr_word.Var_beg;

                        skip = var;
                    }
                }

                // Each parameter becomes one record of Var.Size / 8 data bytes, lowest byte first,
                // and size counts 8 bytes beyond the data. Example: Size 16 and word_val 0x1234
                // give data {0x34, 0x12} and size 10.
                buff_rec = new Data();
                buff_rec.ID = var.ID;
                int byte_cnt = var.Size / 8;
                buff_rec.size = (UInt16)(byte_cnt + 8);
                buff_rec.data = new byte[byte_cnt];
                for (int j = 0; j < byte_cnt; j++)
                    buff_rec.data[j] = (byte)((word_val >> (8 * j)) & 0xFF);

                // value is Bin_Value of the raw bits scaled by Coeff; the data bytes keep the
                // unscaled bits.
                buff_rec.value = Bin_Value(word_val, var) * var.Coeff;
                data_list.Add(buff_rec);

                if (write_csv_file)
                {
                    // Row fields are name, formatted value, extracted bits, the whole source word,
                    // comment and coefficient; the two time columns are prefixed when the rows are
                    // written.
                    csv_list.Add(string.Format(@"""{0}"";""{1}"";""0x{2:X4}"";""0x{3:X8}"";""{4}"";{5}", var.Name, Format_Value(word_val, var), word_val, com_data[i], var.Comment, var.Coeff));
                }

                // Bits and bit-fields are cut from the assembled word_val, so they can span both
                // words of a split parameter.
                if (var.Bits.Count > 0 || var.BitSets.Count > 0)
                {
                    // Bit records go to TT and binary only with write_subparams_to_tt, but their
                    // CSV rows and change messages are produced regardless.
                    foreach (var bit in var.Bits)
                    {
                        UInt32 bit_val = (word_val >> bit.Index) & 0x1;

                        if (write_subparams_to_tt)
                        {
                            if (!_used_heads.Contains(bit))
                                _used_heads.Add(bit);

                            buff_rec = new Data();
                            buff_rec.ID = bit.ID;
                            int byte_cnt_bit = 1;
                            buff_rec.size = (UInt16)(byte_cnt_bit + 8);
                            buff_rec.data = new byte[byte_cnt_bit];
                            for (int j = 0; j < byte_cnt_bit; j++)
                                buff_rec.data[j] = (byte)((bit_val >> (8 * j)) & 0xFF);
                            buff_rec.value = bit_val;
                            data_list.Add(buff_rec);
                        }

                        if (write_csv_file)
                        {
                                csv_list.Add(string.Format(@"""{0}"";""{1}"";""{2}"";""{3}"";""{4}"";{5}", bit.Name, bit_val, "", "", "", ""));
                        }

                        // The first observation is reported only when nonzero, later ones whenever
                        // they differ. Prev_Value lives on the template object, so the comparison
                        // spans kadrs for the whole run. Example: values 0, 0, 1, 1, 0 are
                        // reported at the third and fifth kadr.
                        if ((!bit.Prev_Value.HasValue && bit_val != 0) || (bit.Prev_Value.HasValue && bit.Prev_Value != bit_val))
                        {
                            signs_list.Add(string.Format("{0}/{1} = {2} - (0x{3:X4}) {4}", bit.Var.Name, bit.Index, bit_val, word_val, bit.Name));
                        }

                        bit.Prev_Value = bit_val;
                    }

                    foreach (var bitset in var.BitSets)
                    {
                        // Field extraction: Start 4 and Length 3 on word_val 0x00F0 give (0xF0 >>
                        // 4) & 7 = 7.
                        and_val = (UInt32)Math.Pow(2, bitset.Length);
                        UInt32 bitset_val = (word_val >> bitset.Start) & (and_val - 1);

                        if (write_subparams_to_tt)
                        {
                            if (!_used_heads.Contains(bitset))
                                _used_heads.Add(bitset);

                            buff_rec = new Data();
                            buff_rec.ID = bitset.ID;
                            // Field records use whole bytes rounded up: Length 3 gives 1 byte,
                            // Length 9 gives 2.
                            int byte_cnt_bitset = (int)Math.Ceiling(bitset.Length / 8.0);
                            buff_rec.size = (UInt16)(byte_cnt_bitset + 8);
                            buff_rec.data = new byte[byte_cnt_bitset];
                            for (int j = 0; j < byte_cnt_bitset; j++)
                                buff_rec.data[j] = (byte)((bitset_val >> (8 * j)) & 0xFF);
                            buff_rec.value = bitset_val;
                            data_list.Add(buff_rec);
                        }

                        // The text for the field value comes from bitset.Values when it holds the
                        // key; otherwise it is empty.
                        string val_str;
                        if (bitset.Values.Count > 0)
                        {
                            if (bitset.Values.ContainsKey((int)bitset_val))
                            {
                                val_str = bitset.Values[(int)bitset_val];
                            }
                            else
                            {
                                val_str = string.Empty;
                            }
                        }
                        else
                        {
                            val_str = string.Empty;
                        }

                        if (write_csv_file)
                        {
                                csv_list.Add(string.Format(@"""{0}"";""{1}"";""{2}"";""{3}"";""{4}"";{5}", bitset.Name, bitset_val, "", "", val_str, ""));
                        }


                        // Same change rule as for single bits; the message shows the bit range
                        // Start to Start+Length-1, so Start 4 and Length 3 print 4-6.
                        if ((!bitset.Prev_Value.HasValue && bitset_val != 0) || (bitset.Prev_Value.HasValue && bitset.Prev_Value != bitset_val))
                        {
                            signs_list.Add(string.Format("{0}/{1}-{2} = {3} - (0x{4:X4}) {5} - {6}", bitset.Var.Name, bitset.Start, bitset.Start + bitset.Length - 1, bitset_val, word_val, bitset.Name, val_str));
                        }

                        bitset.Prev_Value = bitset_val;
                    }
                }
            }
        }
        
        // Every record of this kadr gets the same time, the kadr time in seconds as a float.
        for (int i = 0; i < data_list.Count; i++)
        {
            var tmp = data_list[i];
            tmp.time = (float)kadr.KadrTime.TotalSeconds;

            if (!_only_bin_file)
            {
                var buff2 = tmp.Get_Data();
                tt_stream.Write(buff2, 0, buff2.Length);
            }

            if (_write_bin_file)
            {
                var buff_for_write_bin = tmp.Get_Bin_Data();
                bin_stream.Write(buff_for_write_bin, 0, buff_for_write_bin.Length);
            }
        }

        // The list is nonempty only with write_csv_file, so tt_csv is never used when no CSV
        // writer was opened.
        for (int i = 0; i < csv_list.Count; i++)
        {
            tt_csv.WriteLine(@"""{0:G}"";""{1}"";{2}", kadr.KadrTime, kadr.KadrTime.TotalSeconds, csv_list[i]);
        }

        // Change messages are built, and Prev_Value updated, even in bin-only mode, but they are
        // written only when the text log is open.
        if (!_only_bin_file)
        {
            for (int i = 0; i < signs_list.Count; i++)
            {
                sign_writer.WriteLine(@"{0:G} ({1,-8:f2}) | {2}", kadr.KadrTime, kadr.KadrTime.TotalSeconds, signs_list[i]);
            }
        }
    }

}

/// <summary>
/// Converter for abonent 2 records, labelled by three format/subaddress pairs and checked by a
/// 16-bit additive checksum.
/// </summary>
public class BSU506_S506 : Converter_Base_MKO
{
    public BSU506_S506(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true)
        : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 2;
    }

    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        if (kadr.Abonent != _abonent)
            return null;

        // Labels are padded to three characters, so "ms " keeps its trailing space; any pair not
        // listed gives null and no log line.
        bool ms1 = (kadr.MKO_Format == 1 && kadr.Podadres == 1);
        bool ms2 = (kadr.MKO_Format == 2 && kadr.Podadres == 2);
        bool ms3 = (kadr.MKO_Format == 2 && kadr.Podadres == 3);

        string array_name = null;
        if (ms1)
        {
            array_name = "ms ";
        }
        else if (ms2)
        {
            array_name = "msi";
        }
        else if (ms3)
        {
            array_name = "mst";
        }

        return array_name;
    }

    /// <summary>
    /// The last data word is the checksum: the other words are summed with 16-bit wraparound and 1
    /// is added. Example: words 1, 2, 3 with checksum 7 pass, since 1+2+3+1 = 7; words 0xFFFF,
    /// 0x0001 with checksum 1 pass, because the sum wraps to 0.
    /// </summary>
    protected override bool KS_Ok(Storage_Kadr kadr)
    {
        var data = kadr.GetData();
        UInt16 sum = 0;
        int n = data.Length;
        for (int i = 0; i < n - 1; i++)
        {
            sum += data[i];
        }
        return (UInt16)(sum + 1) == data[n - 1];
    }

}

/// <summary>
/// Converter for abonent 7 records. It decodes through the template like the base class and, for
/// 32-word kadrs, also emits word 19 as one of five extra parameters chosen by a code in words 20
/// and 21.
/// </summary>
public class BSU506_BINS : Converter_Base_MKO
{
    /// <summary>
    /// tc_bins keeps the last 32-bit value built from words 20 and 21; the XML_Var fields are
    /// created on first use and then reused, so each extra parameter keeps one ID for the life of
    /// the converter.
    /// </summary>
    int tc_bins;
    XML_Var svk1;
    XML_Var svk2;
    XML_Var bche_temp;
    XML_Var curr_mode_time;
    XML_Var ksyu;

    public BSU506_BINS(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true)
        : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 7;
    }

    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        if (kadr.Abonent != _abonent)
            return null;

        // Format 1 gives mp labels and format 2 gives mv labels, numbered by subaddress.
        bool mp1 = (kadr.Podadres == 1 && kadr.MKO_Format == 1);
        bool mp2 = (kadr.Podadres == 2 && kadr.MKO_Format == 1);
        bool mv1 = (kadr.Podadres == 1 && kadr.MKO_Format == 2);
        bool mv2 = (kadr.Podadres == 2 && kadr.MKO_Format == 2);
        bool mv5 = (kadr.Podadres == 5 && kadr.MKO_Format == 2);

        string array_name = null;
        if (mp1)
        {
            array_name = "mp1";
        }
        else if (mp2)
        {
            array_name = "mp2";
        }
        else if (mv1)
        {
            array_name = "mv1";
        }
        else if (mv2)
        {
            array_name = "mv2";
        }
        else if (mv5)
        {
            array_name = "mv5";
        }

        return array_name;
    }

    /// <summary>
    /// Same checksum rule as BSU506_S506.
    /// </summary>
    protected override bool KS_Ok(Storage_Kadr kadr)
    {
        var data = kadr.GetData();
        UInt16 sum = 0;
        int n = data.Length;
        for (int i = 0; i < n - 1; i++)
        {
            sum += data[i];
        }
        return (UInt16)(sum + 1) == data[n - 1];
    }

    // Поверх метода класса-предка
    protected override void Parse_Kadr_MKO(int abonent, Template_XML template, Stream tt_stream, Stream bin_stream, TextWriter tt_csv, bool write_csv_file, TextWriter sign_writer, Storage_Kadr kadr, bool write_subparams_to_tt, bool check_time_overflows)
    {
        // Same filters, lookup and output as the base method; the difference is the extra
        // parameter handled inside the word loop.
        var format = kadr.MKO_Format;
        if (format != 1 && format != 2)
            return;

        if (kadr.Abonent != _abonent)
            return;

        if (!KS_Ok(kadr))
        {
            _bad_ks++;
            if (_ignore_ks_errors == false)
                return;
        }
        else
        {
            _good_ks++;
        }

        var com_data = kadr.GetData();

        int podadres = kadr.Podadres + (kadr.MKO_Format == 2 ? 32 : 0);

        XML_Array array;
        if (template.Arrays_Dictionary_Number.TryGetValue(podadres, out array) == false)
        {
            if (!_not_founded_in_shablon_arrays.Contains(podadres))
                _not_founded_in_shablon_arrays.Add(podadres);

            return;
        }

        _decoded_kadrs++;

        XML_Var skip = null;
        Data buff_rec = null;

        var data_list = new List<Data>();
        var csv_list = new List<string>();
        var signs_list = new List<string>();

        for (int i = 0; i < com_data.Length; i++)
        {
            // Only for 32-word kadrs, and before word 19's template fragments are handled; words
            // 20 and 21 are read ahead of the loop index to select what word 19 means.
            if (i == 19 && com_data.Length == 32)
            {
                // Word 20 is the high half and word 21 the low half: 0x0001 and 0x0008 give
                // 0x00010008.
                tc_bins = (int)((com_data[20] << 16) | com_data[21]);

                // Bits 2 to 6 of the combined value pick the parameter, so only word 21 affects
                // the choice: low word 0x0008 gives (8 >> 2) & 0x1F = 2, which selects BChE_Temp.
                // Codes 5 to 31 match no case, so nothing extra is written.
                int tc = (tc_bins >> 2) & 0x1F;
                XML_Var var = null;
                switch (tc)
                {
                    case 0:
                        if (svk1 == null)
                        {
                            svk1 = new XML_Var() { ID = XML_Var.Get_Next_ID(), Name = "SVK1", Coeff = 1, Comment = "Слово встроенного контроля 1", Show = "HEX", Size = 16, Type = "unsigned" };
                        }
                        var = svk1;
                        break;
                    case 1:
                        if (svk2 == null)
                        {
                            svk2 = new XML_Var() { ID = XML_Var.Get_Next_ID(), Name = "SVK2", Coeff = 1, Comment = "Слово встроенного контроля 2", Show = "HEX", Size = 16, Type = "unsigned" };
                        }
                        var = svk2;
                        break;
                    case 2:
                        if (bche_temp == null)
                        {
                            // Coeff 0.00390625 is 1/256, so the value written is Bin_Value of the
                            // raw word divided by 256.
                            bche_temp = new XML_Var() { ID = XML_Var.Get_Next_ID(), Name = "BChE_Temp", Coeff = 0.00390625, Comment = "Температура БЧЭ", Show = "DEC", Size = 16, Type = "signed" };
                        }
                        var = bche_temp;
                        break;
                    case 3:
                        if (curr_mode_time == null)
                        {
                            curr_mode_time = new XML_Var() { ID = XML_Var.Get_Next_ID(), Name = "CurrModeTime", Coeff = 1, Comment = "Время работы в текущем режиме", Show = "DEC", Size = 16, Type = "unsigned" };
                        }
                        var = curr_mode_time;
                        break;
                    case 4:
                        if (ksyu == null)
                        {
                            ksyu = new XML_Var() { ID = XML_Var.Get_Next_ID(), Name = "KSYu", Coeff = 1, Comment = "Контрольная сумма параметров юстировки", Show = "HEX", Size = 16, Type = "unsigned" };
                        }
                        var = ksyu;
                        break;
                }

                // The extra parameter joins the header list on first use and is written from the
                // whole 16-bit word 19, with no bit extraction.
                if (var != null)
                {
                    if (!_used_heads.Contains(var))
                        _used_heads.Add(var);

                    UInt32 word_val = (UInt32)com_data[i];

                    buff_rec = new Data();
                    buff_rec.ID = var.ID;
                    // Size 16 gives two data bytes, lowest first, and a record size of 10, as for
                    // template parameters.
                    int byte_cnt = var.Size / 8;
                    buff_rec.size = (UInt16)(byte_cnt + 8);
                    buff_rec.data = new byte[byte_cnt];
                    for (int j = 0; j < byte_cnt; j++)
                        buff_rec.data[j] = (byte)((word_val >> (8 * j)) & 0xFF);

                    buff_rec.value = Bin_Value(word_val, var) * var.Coeff;
                    data_list.Add(buff_rec);

                    if (write_csv_file)
                    {
                        csv_list.Add(string.Format(@"""{0}"";""{1}"";""0x{2:X4}"";""0x{3:X8}"";""{4}"";{5}", var.Name, Format_Value(word_val, var), word_val, com_data[i], var.Comment, var.Coeff));
                    }
                }
            }

            // Word 19 is still decoded through the template afterwards, so its template fragments
            // are emitted as well.
            var arr_word_list = array[i];
            foreach (var arr_word in arr_word_list)
            {
                var var = arr_word.Var;
                if (!_used_heads.Contains(var))
                    _used_heads.Add(var);

                if (var == skip)
                {
                    skip = null;
                    continue;
                }

                UInt32 and_val = (UInt32)Math.Pow(2, arr_word.Qntt);
                UInt32 word_val = (((UInt32)com_data[i] >> arr_word.Beg) & (and_val - 1)) << arr_word.Var_beg;

                // Continuation works as in the base method; for example an entry with Qntt 8, Beg
                // 0, Var_beg 8 on next word 0x00AB ORs 0xAB00 into word_val.
                var next_arr_word_list = array[i + 1];
                foreach (var next_arr_word in next_arr_word_list)
                {
                    if (arr_word.Var == next_arr_word.Var)
                    {
                        and_val = (UInt32)Math.Pow(2, next_arr_word.Qntt);
                        word_val |= (((UInt32)com_data[i + 1] >> next_arr_word.Beg) & (and_val - 1)) << next_arr_word.Var_beg;

                        skip = var;
                    }
                }

                buff_rec = new Data();
                buff_rec.ID = var.ID;
                int byte_cnt = var.Size / 8;
                buff_rec.size = (UInt16)(byte_cnt + 8);
                buff_rec.data = new byte[byte_cnt];
                for (int j = 0; j < byte_cnt; j++)
                    buff_rec.data[j] = (byte)((word_val >> (8 * j)) & 0xFF);

                buff_rec.value = Bin_Value(word_val, var) * var.Coeff;
                data_list.Add(buff_rec);

                if (write_csv_file)
                {
                    csv_list.Add(string.Format(@"""{0}"";""{1}"";""0x{2:X4}"";""0x{3:X8}"";""{4}"";{5}", var.Name, Format_Value(word_val, var), word_val, com_data[i], var.Comment, var.Coeff));
                }

                // Bits and bit-fields follow the base rules, including change reporting through
                // Prev_Value.
                if (var.Bits.Count > 0 || var.BitSets.Count > 0)
                {
                    foreach (var bit in var.Bits)
                    {
                        UInt32 bit_val = (word_val >> bit.Index) & 0x1;

                        if (write_subparams_to_tt)
                        {
                            if (!_used_heads.Contains(bit))
                                _used_heads.Add(bit);

                            buff_rec = new Data();
                            buff_rec.ID = bit.ID;
                            int byte_cnt_bit = 1;
                            buff_rec.size = (UInt16)(byte_cnt_bit + 8);
                            buff_rec.data = new byte[byte_cnt_bit];
                            for (int j = 0; j < byte_cnt_bit; j++)
                                buff_rec.data[j] = (byte)((bit_val >> (8 * j)) & 0xFF);
                            buff_rec.value = bit_val;
                            data_list.Add(buff_rec);
                        }

                        if (write_csv_file)
                        {
                                csv_list.Add(string.Format(@"""{0}"";""{1}"";""{2}"";""{3}"";""{4}"";{5}", bit.Name, bit_val, "", "", "", ""));
                        }

                        if ((!bit.Prev_Value.HasValue && bit_val != 0) || (bit.Prev_Value.HasValue && bit.Prev_Value != bit_val))
                        {
                            signs_list.Add(string.Format("{0}/{1} = {2} - (0x{3:X4}) {4}", bit.Var.Name, bit.Index, bit_val, word_val, bit.Name));
                        }

                        bit.Prev_Value = bit_val;
                    }

                    foreach (var bitset in var.BitSets)
                    {
                        and_val = (UInt32)Math.Pow(2, bitset.Length);
                        UInt32 bitset_val = (word_val >> bitset.Start) & (and_val - 1);

                        if (write_subparams_to_tt)
                        {
                            if (!_used_heads.Contains(bitset))
                                _used_heads.Add(bitset);

                            buff_rec = new Data();
                            buff_rec.ID = bitset.ID;
                            int byte_cnt_bitset = (int)Math.Ceiling(bitset.Length / 8.0);
                            buff_rec.size = (UInt16)(byte_cnt_bitset + 8);
                            buff_rec.data = new byte[byte_cnt_bitset];
                            for (int j = 0; j < byte_cnt_bitset; j++)
                                buff_rec.data[j] = (byte)((bitset_val >> (8 * j)) & 0xFF);
                            buff_rec.value = bitset_val;
                            data_list.Add(buff_rec);
                        }

                        string val_str;
                        if (bitset.Values.Count > 0)
                        {
                            if (bitset.Values.ContainsKey((int)bitset_val))
                            {
                                val_str = bitset.Values[(int)bitset_val];
                            }
                            else
                            {
                                val_str = string.Empty;
                            }
                        }
                        else
                        {
                            val_str = string.Empty;
                        }

                        if (write_csv_file)
                        {
                                csv_list.Add(string.Format(@"""{0}"";""{1}"";""{2}"";""{3}"";""{4}"";{5}", bitset.Name, bitset_val, "", "", val_str, ""));
                        }

                        if ((!bitset.Prev_Value.HasValue && bitset_val != 0) || (bitset.Prev_Value.HasValue && bitset.Prev_Value != bitset_val))
                        {
                            signs_list.Add(string.Format("{0}/{1}-{2} = {3} - (0x{4:X4}) {5} - {6}", bitset.Var.Name, bitset.Start, bitset.Start + bitset.Length - 1, bitset_val, word_val, bitset.Name, val_str));
                        }

                        bitset.Prev_Value = bitset_val;
                    }
                }
            }
        }
        
        // Write order follows data_list, so word 19's extra parameter comes just before word 19's
        // template parameters.
        for (int i = 0; i < data_list.Count; i++)
        {
            var tmp = data_list[i];
            tmp.time = (float)kadr.KadrTime.TotalSeconds;

            if (!_only_bin_file)
            {
                var buff2 = tmp.Get_Data();
                tt_stream.Write(buff2, 0, buff2.Length);
            }
            if (_write_bin_file)
            {
                var buff_for_write_bin = tmp.Get_Bin_Data();
                bin_stream.Write(buff_for_write_bin, 0, buff_for_write_bin.Length);
            }
        }

        for (int i = 0; i < csv_list.Count; i++)
        {
            tt_csv.WriteLine(@"""{0:G}"";""{1}"";{2}", kadr.KadrTime, kadr.KadrTime.TotalSeconds, csv_list[i]);
        }

        if (!_only_bin_file)
        {
            for (int i = 0; i < signs_list.Count; i++)
            {
                sign_writer.WriteLine(@"{0:G} ({1,-8:f2}) | {2}", kadr.KadrTime, kadr.KadrTime.TotalSeconds, signs_list[i]);
            }
        }
    }
}
