/*
 * Converts a binary record of 32-bit words into time-tagged parameter values. Convert opens the
 * source and output files and repeatedly calls ReadKadr, which groups words into 16-word arrays
 * that start with a word whose low byte is 0x57. Each complete array goes to Parse_Array.
 * Parse_Array looks up the array layout in the template by a 6-bit number from word 0, extracts
 * and sign-extends each variable's bit field, and splits out its bits and bit sets. It then writes
 * records to the tt, bin, CSV and signal outputs. Not-found array numbers, used parameters and
 * per-bit previous values persist across arrays, and counters feed the totals logged at the end.
 */
using System;
using cs_converter;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using System.Drawing;

public class K001A3SPP : Converter_Base
{
    /// <summary>
    /// Single-bit masks: bNN has only bit NN set, so b29 is 0x20000000 and b30 is 0x40000000;
    /// Parse_Array tests b29 and b30 together as a sign condition.
    /// </summary>
    private const UInt32 b00 = 0x00000001;
    private const UInt32 b01 = 0x00000002;
    private const UInt32 b02 = 0x00000004;
    private const UInt32 b03 = 0x00000008;

    private const UInt32 b04 = 0x00000010;
    private const UInt32 b05 = 0x00000020;
    private const UInt32 b06 = 0x00000040;
    private const UInt32 b07 = 0x00000080;

    private const UInt32 b08 = 0x00000100;
    private const UInt32 b09 = 0x00000200;
    private const UInt32 b10 = 0x00000400;
    private const UInt32 b11 = 0x00000800;

    private const UInt32 b12 = 0x00001000;
    private const UInt32 b13 = 0x00002000;
    private const UInt32 b14 = 0x00004000;
    private const UInt32 b15 = 0x00008000;

    private const UInt32 b16 = 0x00010000;
    private const UInt32 b17 = 0x00020000;
    private const UInt32 b18 = 0x00040000;
    private const UInt32 b19 = 0x00080000;

    private const UInt32 b20 = 0x00100000;
    private const UInt32 b21 = 0x00200000;
    private const UInt32 b22 = 0x00400000;
    private const UInt32 b23 = 0x00800000;

    private const UInt32 b24 = 0x01000000;
    private const UInt32 b25 = 0x02000000;
    private const UInt32 b26 = 0x04000000;
    private const UInt32 b27 = 0x08000000;

    private const UInt32 b28 = 0x10000000;
    private const UInt32 b29 = 0x20000000;
    private const UInt32 b30 = 0x40000000;
    private const UInt32 b31 = 0x80000000;


    /// <summary>
    /// Count of words discarded by ReadKadr, either words met before an array's first word or a
    /// first word that cuts an array short; reset at the start of Convert and logged at the end.
    /// </summary>
    private UInt32 bad_words;

    public K001A3SPP(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool slice_tt = false, bool tt_with_comments = true)
        :base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, slice_tt, tt_with_comments)
    {
    }

    /// <summary>
    /// Decodes one complete 16-word array. Output is buffered in three lists and written only after
    /// all 16 words are processed, so every record of the array gets the same time taken from word
    /// 1.
    /// </summary>
    protected void Parse_Array(Template_XML template, Stream tt_stream, Stream bin_stream, TextWriter tt_csv, bool write_csv_file, TextWriter sign_writer, UInt32[] arr, bool write_subparams_to_tt)
    {
        // Bits 24..29 of word 0 give the array number, 0..63; word 0 = 0x23000057 gives 0x23 = 35.
        // An array whose number has no layout in the template is noted once in the not-found list
        // and produces no output and no decoded count.
        int index = (int)(arr[0] & 0x3F000000) >> 24;
        XML_Array arr_type;
        if (!template.Arrays_Dictionary_Number.TryGetValue(index, out arr_type))
        {
            if (!_not_founded_in_shablon_arrays.Contains(index))
            {
                _not_founded_in_shablon_arrays.Add(index);
            }
            return;
        }
        // Time field is bits 8..29 of word 1, scaled by 0.01 further down; 12345 in this field
        // becomes 123.45.
        UInt32 time = (arr[1] & 0x3FFFFF00) >> 8;

        // Holds the variable whose low part was already merged in from the next word.
        XML_Var doubling = null;
        List<Data> Data = new List<Data>();
        List<String> Data_str = new List<String>();
        List<string> Log_ = new List<string>();
        for (int i = 0; i < 16; i++)
        {
            // Words whose low byte is zero are skipped entirely, with none of their fields
            // decoded.
            if ((arr[i] & 0x000000FF) != 00)
            {
                // arr_type[i] lists the fields the template places in word i; one word can carry
                // several variables.
                List<XML_Array_Word> word = arr_type[i];
                foreach (XML_Array_Word w in word)
                {
                    XML_Var p = w.Var;
                    if (!_used_heads.Contains(p))
                    {
                        _used_heads.Add(p);
                    }
                    // A variable that spans two words is fully built while the first word is
                    // handled, so its field in the next word is skipped.
                    if (p == doubling)
                    { doubling = null; continue; }


                    // Mask of Qntt ones, so Qntt 12 gives 0xFFF; the field is taken from bit Beg
                    // of the word and moved up to bit Var_beg of the variable.
                    UInt32 m = (UInt32)(Math.Pow(2, w.Qntt) - 1);
                    UInt32 val = ((arr[i] >> w.Beg) & m) << w.Var_beg;
                    // The two named variables are sign-extended from the top bit of their own
                    // field; every other signed variable is sign-extended when bits 29 and 30 of
                    // the word are both set. Extension sets every bit above the mask, so a 12-bit
                    // field 0x800 becomes 0xFFFFF800.
                    if (p.Type == "signed")
                    {
                        if (p.Name == "AT03w11_dVksi_gis_spp" || p.Name == "AT03w11_dVeta_gis_spp")
                        {
                            if (((long)val & (1 << (w.Qntt - 1))) > 0)
                            {
                                val = ~m | val;
                            }
                        }
                        else
                        {
                            if (((arr[i] & b30) > 0) && ((arr[i] & b29) > 0))
                            {
                                val = ~m | val;
                            }
                        }
                    }

                    // If the same variable also appears in word i+1, that word's field is OR-ed
                    // into the low bits of val and the variable is marked in doubling. With
                    // Var_beg 8 in word i and an 8-bit field in word i+1, a high byte 0x12 and a
                    // low byte 0x34 give 0x1234.
                    List<XML_Array_Word> word2 = arr_type[i + 1];
                    foreach (XML_Array_Word w2 in word2)
                    {
                        if (w.Var == w2.Var)
                        {
                            m = (UInt32)(Math.Pow(2, w2.Qntt) - 1);
                            val = val | ((arr[i + 1] >> w2.Beg) & m);
                            doubling = p;
                        }
                    }

                    Data data = new Data();
                    data.ID = p.ID;
                    // Payload is Size/8 bytes of val, least significant byte first; a 16-bit
                    // variable with val 0x1234 gives the bytes 0x34, 0x12. The record size counts
                    // those bytes plus 8.
                    int s = p.Size / 8;
                    data.size = (ushort)(s + 8);
                    data.data = new byte[s];
                    for (int ii = 0; ii < s; ii++)
                    {
                        data.data[ii] = (byte)((val >> (ii * 8)) & 0xff);
                    }
                    // The scaled value takes a sign-extended val as negative.
                    data.value = Bin_Value(val, p) * p.Coeff;
                    Data.Add(data);
                    if (write_csv_file)
                    {
                        // CSV row: name, formatted value, raw val, the whole source word, comment
                        // and coefficient; the time column is prepended when the rows are written.
                        Data_str.Add(
                            String.Format("\"{0}\";\"{1}\";\"0x{2:X4}\";\"0x{3:X8}\";\"{4}\";{5}",
                            p.Name, Format_Value(val, p), val, arr[i], p.Comment, p.Coeff));
                    }
                    // Bits and bit sets are read from the merged, possibly sign-extended val, not
                    // from the raw word.
                    if ((p.Bits.Count > 0) || (p.BitSets.Count > 0))
                    {
                        foreach (XML_Var_Bit pp in p.Bits)
                        {
                            // Each single bit becomes its own one-byte record holding 0 or 1 only
                            // when write_subparams_to_tt is set; CSV rows and change logging
                            // happen either way.
                            UInt32 v = (val >> pp.Index) & 0x00000001;
                            if (write_subparams_to_tt)
                            {
                                if (!_used_heads.Contains(pp))
                                {
                                    _used_heads.Add(pp);
                                }
                                data = new Data();
                                data.ID = pp.ID;
                                s = 1;
                                data.size = (ushort)(s + 8);
                                data.data = new byte[s];
                                for (int ii = 0; ii < s; ii++)
                                {
                                    data.data[ii] = (byte)((v >> (ii * 8)) & 0xff);
                                }
                                data.value = v;
                                Data.Add(data);
                            }
                            if (write_csv_file)
                            {
                                Data_str.Add(
                                    String.Format("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}",
                                    pp.Name, v, "", "", "", ""));
                            }
                            // Prev_Value is kept on the template bit object, so it carries across
                            // arrays. The first time a bit is seen it is logged only if it is 1;
                            // after that it is logged on every change.
                            if ((pp.Prev_Value == null) ? (v != 0) : (pp.Prev_Value != v))
                            {
                                Log_.Add(
                                    String.Format("{0}/{1} = {2} - (0x{3:X8}) {4}",
                                    pp.Var.Name, pp.Index, v, val, pp.Name));
                            }
                            pp.Prev_Value = v;
                        }
                        foreach (XML_Var_BitSet pp in p.BitSets)
                        {
                            // m is 2^Length, so v is the Length bits starting at Start; with Start
                            // 4, Length 3 and val 0xB5, v is 0xB & 7 = 3.
                            m = (UInt32)Math.Pow(2, pp.Length);
                            UInt32 v = (UInt32)(val >> pp.Start) & (m - 1);
                            if (write_subparams_to_tt)
                            {
                                if (!_used_heads.Contains(pp))
                                {
                                    _used_heads.Add(pp);
                                }
                                data = new Data();
                                data.ID = pp.ID;
                                // Payload is Length/8 rounded up: 3 bits take one byte, 9 bits
                                // take two.
                                s = (int)Math.Ceiling((double)pp.Length / 8);
                                data.size = (ushort)(s + 8);
                                data.data = new byte[s];
                                for (int ii = 0; ii < s; ii++)
                                {
                                    data.data[ii] = (byte)((v >> (ii * 8)) & 0xff);
                                }
                                data.value = v;
                                Data.Add(data);
                            }
                            string r;
                            // r is the text the template assigns to this value, or empty when the
                            // set has no value table or no entry for v.
                            if (pp.Values.Count > 0)
                            {
                                if (pp.Values.ContainsKey((int)v))
                                {
                                    r = pp.Values[(int)v];
                                }
                                else
                                {
                                    r = "";
                                }
                            }
                            else
                            {
                                r = "";
                            }
                            if (write_csv_file)
                            {
                                Data_str.Add(
                                    String.Format("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}",
                                    pp.Name, v, "", "", r, ""));
                            }
                            // Same change rule as for single bits; the log line names the bit
                            // range, such as 4-6 for Start 4 and Length 3.
                            if ((pp.Prev_Value == null) ? (v != 0) : (pp.Prev_Value != v))
                            {
                                Log_.Add(
                                    String.Format("{0}/{1}-{2} = {3} - (0x{4:X8}) {5} - {6}",
                                    pp.Var.Name, pp.Start, pp.Start + pp.Length - 1, v, val, pp.Name, r));
                            }
                            pp.Prev_Value = v;
                        }
                    }
                }
            }
        }
        float time_f = ((float)time * 0.01f);

        // Every record goes to the tt stream; its bin bytes are built each time but written only
        // when _write_bin_file is set.
        for (int i = 0; i < Data.Count; i++)
        {
            Data[i].time = time_f;
            byte[] d = Data[i].Get_Data();
            tt_stream.Write(d, 0, d.Length);
            
            byte[] dd = Data[i].Get_Bin_Data();
            if (_write_bin_file)
            {
                bin_stream.Write(dd, 0, dd.Length);
            }
        }
        for (int i = 0; i < Data_str.Count; i++)
        {
            // Each buffered CSV row is prefixed with the array time.
            tt_csv.WriteLine("\"{0}\";{1}", time_f, Data_str[i]);
        }
        for (int i = 0; i < Log_.Count; i++)
        {
            // Signal log lines put the time left-aligned in 8 characters with two decimals.
            sign_writer.WriteLine("{0,-8:f2} | {1}", time_f, Log_[i]);
        }

        // Counts only arrays whose number was found in the template.
        _decoded_kadrs++;
    }

    /// <summary>
    /// Collects the next 16-word array. Words are skipped and counted as bad until one has low byte
    /// 0x57; the following words are taken until 16 are held. A second 0x57 word before that
    /// rewinds the reader 4 bytes, so that word starts the next call. It is also counted as bad,
    /// and Result stays false, dropping the partial array: a 0x57 word, five data words and then a
    /// 0x57 word lose those first six words.
    /// </summary>
    private ReadResult ReadKadr(BinaryReader rdr)
    {
        ReadResult result = new ReadResult()
        {
            Data = new UInt32[16],
            Result = false,
            Cnt = 0
        };
        bool exit = false;
        while( !exit )
        {
                if (rdr.BaseStream.Length - rdr.BaseStream.Position >= 4)
                {
                    UInt32 ccc = rdr.ReadUInt32();
                    bool map = (( ccc & 0xff) == 0x57) ? true : false;
                    if (result.Cnt == 0)
                    {
                        if( map == false )
                        {
                            bad_words++;
                        }
                        else
                        {
                            result.Data[result.Cnt] = ccc;
                            result.Cnt++;
                        }
                    }
                    else
                    {
                        if (map == true)
                        {
                            rdr.BaseStream.Seek(-4, SeekOrigin.Current);
                            result.Result = false;
                            exit = true;
                            bad_words++;
                        } 
                        else
                        {
                            result.Data[result.Cnt] = ccc;
                            result.Cnt++;
                        }
                    }
                    if (result.Cnt >= 16)
                    {
                        exit = true;
                        result.Result = true;
                    }
                }
                else
                {
                    // End of file with fewer than 16 words leaves Result false, so the trailing
                    // partial array is dropped, as are the last bytes short of a word.
                    exit = true;
                }
        }
        return result;
    }

    /// <summary>
    /// Outcome of one ReadKadr call: the 16-slot buffer, how many slots were filled, and whether
    /// all 16 were.
    /// </summary>
    private class ReadResult
    {
        public UInt32[] Data;
        public int Cnt;
        public bool Result;
    }

    /// <summary>
    /// Resets the counters, builds the template from the tfd and erfd files, then reads arrays
    /// until fewer than 4 bytes remain. A ReadKadr call that ends with Result false is followed by
    /// another call, which resumes at the rewound marker word. Each complete array is decoded and,
    /// with write_arrays_file, also dumped as raw hex.
    /// </summary>
    public override void Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file, bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
    {
        _decoded_kadrs = 0;
        bad_words = 0;
        _write_bin_file = write_bin_file;
        Template_XML template;
        try
        {
            template = new Template_XML(_tfd_file_name, _erfd_file_name, null);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        TT tt = new TT(_tt_file_name);
        UInt32[] arr = new UInt32[16];
        using (FileStream src = new FileStream(_src_file_name, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (BinaryReader reader = new BinaryReader(src))
            {
                using (FileStream tt_stream = new FileStream(_tt_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    FileStream bin_stream = null;
                    if (_write_bin_file)
                    {
                        bin_stream = new FileStream(_bin_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    }
                    using (StreamWriter signals = new StreamWriter(_sign_txt_file_name, false, Text_Files_Encoding))
                    {
                        StreamWriter tt_stream_csv = null;
                        if (write_csv_file)
                        {
                            tt_stream_csv = new StreamWriter(_csv_file_name, false, Text_Files_Encoding);
                            // Header row; each data row has the time column followed by the six
                            // fields Parse_Array formats.
                            tt_stream_csv.WriteLine("\"Время\";\"Название\";\"Значение\";\"Значение (исходное)\";\"Слово массива\";\"Комментарий\";\"Масштаб\"");
                        }
                        StreamWriter arrays_stream = null;
                        StreamWriter errors_stream = null;
                        if (write_arrays_file)
                        {
                            arrays_stream = new StreamWriter(_arrays_txt_file_name, false, Text_Files_Encoding);
                            errors_stream = new StreamWriter(_log_file_name, false, Text_Files_Encoding);
                        }


                        Log.Write("Начало обработки");
                        int cnt_arrays = 0;
                        while (reader.BaseStream.Length - reader.BaseStream.Position >= 4)
                        {
                            ReadResult rslt = ReadKadr(reader);
                            if (rslt.Result == true)
                            {
                                arr = rslt.Data;
                                cnt_arrays++;
                                Parse_Array(template, tt_stream, bin_stream, tt_stream_csv, write_csv_file, signals, arr, write_subparams_to_tt);
                                if (write_arrays_file)
                                {
                                    // The 6-bit array number is split into a low 4-bit number and
                                    // a high 2-bit mode: 35 (0x23) gives mode 2, number 3.
                                    int index = (int)(arr[0] & 0x3F000000) >> 24;
                                    int name = index & 0xf;
                                    int form = index >> 4;
                                    // Time for this dump is bits 13..30 of word 1, written raw and
                                    // unscaled.
                                    UInt32 time = (arr[1] & 0x7FFFE000) >> 13;
                                    arrays_stream.Write(String.Format("время:{0,8} массива:{1,2}(режим:{2} номер:{3,2}) data: ", time, index, form, name));
                                    for (int ii = 0; ii < arr.Length; ii++)
                                    {
                                        // The log file gets the same 16 words with their
                                        // positions, without the time and number prefix.
                                        errors_stream.Write(" {0,2}:{1:X08}", ii, arr[ii]);
                                    }
                                    errors_stream.WriteLine();
                                    for (int ii = 0; ii < arr.Length; ii++)
                                    {
                                        arrays_stream.Write("{0}:{1:X08} ", ii, arr[ii]);
                                    }
                                    arrays_stream.WriteLine();
                                }
                            }
                        }

                        Log.Write("Всего просмотрено кадров: " + cnt_arrays);
                        Log.Write("Всего разобрано кадров: " + _decoded_kadrs);
                        Log.Write("Всего \"плохих\" слов данных: " + bad_words);
                        Log.Write("Всего найдено параметров и субпараметров: " + _used_heads.Count);

                        if (write_csv_file)
                        {
                            tt_stream_csv.Flush();
                            tt_stream_csv.Close();
                        }
                        if (write_arrays_file)
                        {
                            arrays_stream.Flush();
                            arrays_stream.Close();
                            errors_stream.Flush();
                            errors_stream.Close();
                        }
                        // Receives the template and the tt and bin streams once the text outputs
                        // are closed.
                        Write_Head_And_Close(template, tt_stream, bin_stream);
                    }
                    
                }
            }
        }
    }

}
