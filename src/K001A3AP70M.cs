/*
 * Decodes a binary stream of 32-bit words into frames of sixteen words and turns each frame into
 * parameter records described by an XML template. Convert opens the source and output files, then
 * calls ReadKadr again and again; it syncs on a word whose low byte matches a fixed mark and
 * collects the next fifteen unmarked words. Each complete frame goes to Parse_Array. Parse_Array
 * picks the template array by a code in word 0 and takes a time count from word 1. It then
 * extracts every field, bit and bit set, and writes them to the tt stream, the optional bin
 * stream, the CSV and the change log, all stamped with the frame time. Bit and bit set objects
 * keep their last value between frames, so change logging relies on frames being parsed in stream
 * order.
 */
#region Using directives

using System;
using cs_converter;
using System.IO;
using System.Collections.Generic;

#endregion
public class K001A3AP70M : Converter_Base
{
    /// <summary>
    /// Single-bit masks by bit position; Parse_Array tests b29 and b30 to decide whether a signed
    /// field is sign-extended.
    /// </summary>
    const uint b00 = 1U << 00;
    const uint b01 = 1U << 01;
    const uint b02 = 1U << 02;
    const uint b03 = 1U << 03;
    const uint b04 = 1U << 04;
    const uint b05 = 1U << 05;
    const uint b06 = 1U << 06;
    const uint b07 = 1U << 07;
    const uint b08 = 1U << 08;
    const uint b09 = 1U << 09;
    const uint b10 = 1U << 10;
    const uint b11 = 1U << 11;
    const uint b12 = 1U << 12;
    const uint b13 = 1U << 13;
    const uint b14 = 1U << 14;
    const uint b15 = 1U << 15;
    const uint b16 = 1U << 16;
    const uint b17 = 1U << 17;
    const uint b18 = 1U << 18;
    const uint b19 = 1U << 19;
    const uint b20 = 1U << 20;
    const uint b21 = 1U << 21;
    const uint b22 = 1U << 22;
    const uint b23 = 1U << 23;
    const uint b24 = 1U << 24;
    const uint b25 = 1U << 25;
    const uint b26 = 1U << 26;
    const uint b27 = 1U << 27;
    const uint b28 = 1U << 28;
    const uint b29 = 1U << 29;
    const uint b30 = 1U << 30;
    const uint b31 = 1U << 31;

    /// <summary>
    /// Counts words rejected by ReadKadr: each unmarked word skipped while hunting for a frame
    /// start, plus one for each frame cut short by a new mark. Reset at the start of Convert and
    /// logged at its end.
    /// </summary>
    private uint bad_words;

    /// <summary>
    /// Adds no state of its own; the source, template and output names and the tt slicing and
    /// comment flags are all handed to Converter_Base.
    /// </summary>
    public K001A3AP70M (
                string  src_file_name,
                string  tfd_file_name,
                string  erfd_file_name,
                string  tt_file_name,
                bool    slice_tt = false,
                bool    tt_with_comments = true
                ) : 
            base(   src_file_name,
                    tfd_file_name,
                    erfd_file_name,
                    tt_file_name,
                    slice_tt,
                    tt_with_comments
            )
    {
    }

    /// <summary>
    /// Decodes one sixteen-word frame in arr. All records and text lines are buffered during the
    /// loop and written together afterwards, each stamped with the same frame time. A frame whose
    /// code has no template array produces no output and is not counted as decoded.
    /// </summary>
    protected void Parse_Array (
                            Template_XML                    template,
                            Stream   tt_stream,
                            Stream   bin_stream,
                            TextWriter      tt_csv,
                            bool            write_csv_file,
                            TextWriter      sign_writer,
                            uint[]          arr,
                            bool            write_subparams_to_tt
    )
    {
        // Bits 27..23 of word 0 give the array code; e.g. arr[0] = 0x0A800057 masks to 0x0A800000
        // and shifts down to 21.
        int             sd_code = (int)(arr[0] & 0x0F800000 /*0b_0000_1111_1000_0000_0000_0000_0000_0000*/) >> 23;
        XML_Array       xa;
        if (!template.Arrays_Dictionary_Number.TryGetValue(sd_code, out xa)) {
            // Each unknown code is listed only once, however many frames carry it.
            if (!_not_founded_in_shablon_arrays.Contains(sd_code)) {
                _not_founded_in_shablon_arrays.Add(sd_code);
            }
            return;
        }

        // Bits 30..13 of word 1 hold an 18-bit tick count, later scaled by 0.0512 into the frame
        // time; e.g. 0x00006000 gives 3 ticks, so the time is 0.1536.
        uint            tacs = (arr[1] & 0x7FFF_E000 /*0b_0111_1111_1111_1111_1110_0000_0000_0000*/) >> 13;
        // Holds the variable whose continuation was already merged from the following word, so
        // that its entry there is passed over once.
        XML_Var         skip = null;
        Data            d;
        List<Data>      all_data = new List<Data>();
        List<string>    csv_temp_data = new List<string>();
        List<string>    arrays_log_temp_data = new List<string>();
        for (int i = 0; i < 16; i++) {
            List<XML_Array_Word> awl = xa [i];
            foreach (XML_Array_Word aw in awl) {
                XML_Var var = aw.Var;
                // _used_heads collects each distinct variable, bit and bit set seen across all
                // frames; its count is logged at the end of Convert.
                if (!_used_heads.Contains(var)) {
                    _used_heads.Add(var);
                }
                // The variable was set when the previous field took in its continuation from the
                // next word. Its entry in this word's list is dropped once.
                if (var == skip) {
                    skip = null;
                    continue;
                }

                // Qntt ones in the low bits, e.g. Qntt = 4 gives 0xF. The field is cut from bit
                // Beg and moved up to Var_beg, so Beg = 8 and Var_beg = 4 take word bits 11..8
                // into value bits 7..4.
                uint    mask        = (uint)(Math.Pow(2.0, aw.Qntt) - 1.0);
                uint    value       = (arr[i] >> aw.Beg & mask) << aw.Var_beg;

                // For a signed variable whose word has bits 30 and 29 both set, every bit outside
                // the low Qntt bits is set to one.
                if (var.Type == "signed" && (arr[i] & b30) > 0 && (arr[i] & b29) > 0) {
                    value = ~mask | value;
                }

                // This reads the template for word i + 1, so for i = 15 it reaches a seventeenth
                // entry of the array. A part of the same variable in the next word is ORed into
                // the low bits, and skip then makes the loop pass over its entry in the next word.
                List<XML_Array_Word> awl1 = xa [i + 1];
                foreach (XML_Array_Word aw1 in awl1) {
                    if (aw.Var == aw1.Var) {
                        // The continuation lands in the low bits without the Var_beg shift: with
                        // Var_beg = 4 and a 4-bit continuation, the first part fills bits 7..4 and
                        // the next word's part fills bits 3..0.
                        mask        = (uint)(Math.Pow(2.0, aw1.Qntt) - 1.0);
                        value      |= arr [i + 1] >> aw1.Beg & mask;
                        skip        = var;
                    }
                }

                d = new Data();
                d.ID = var.ID;

                // Size is in bits and is cut to whole bytes by integer division; Size = 16 gives
                // two data bytes, low byte first, and d.size counts 8 bytes more, here 10.
                int     data_size = var.Size / 8; 
                d.size  = (ushort)(data_size + 8);
                d.data = new byte[data_size];
                for (int a = 0; a < data_size; a++) {
                    d.data [a] = (byte)(value >> 8 * a & 0xFF);
                }

                // The scaled value is the raw value times Coeff, a sign-extended one taken as
                // negative.
                d.value = Bin_Value(value, var) * var.Coeff;
                all_data.Add(d);

                // CSV columns after the time: name, formatted value, value in hex, the whole
                // source word, comment and coefficient.
                if (write_csv_file) {
                    csv_temp_data.Add (string.Format ("\"{0}\";\"{1}\";\"0x{2:X4}\";\"0x{3:X8}\";\"{4}\";{5}", 
                                        var.Name, Format_Value(value, var), value, arr [i], var.Comment, var.Coeff));
                }
                // Bits and bit sets are read from the combined value, including any continuation
                // and sign extension.
                if (var.Bits.Count > 0 || var.BitSets.Count > 0) {
                    uint b;
                    foreach (XML_Var_Bit var_bit in var.Bits) {
                        b       = (value >> var_bit.Index) & 0x01;

                        // Sub-parameters become their own tt records only when
                        // write_subparams_to_tt is set; their CSV and change-log lines are
                        // produced either way.
                        if (write_subparams_to_tt) {
                            if (!_used_heads.Contains(var_bit)) {
                                _used_heads.Add(var_bit);
                            }
                            d = new Data();
                            d.ID = var_bit.ID;

                            data_size = 1; 
                            d.size  = (ushort)(data_size + 8);
                            d.data = new byte[data_size];
                            for (int a = 0; a < data_size; a++) {
                                d.data [a] = (byte)(b >> 8 * a & 0xFF);
                            }

                            d.value = b;
                            all_data.Add(d);
                        }

                        if (write_csv_file) {
                            csv_temp_data.Add (string.Format ("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}", var_bit.Name, b, "", "", "", ""));
                        }

                        // Prev_Value is null until this bit is first seen, so the first frame logs
                        // the bit only when it is 1 and later frames log it only when it changes;
                        // the value stays on the template object from frame to frame.
                        if (var_bit.Prev_Value == null ? b != 0 : var_bit.Prev_Value != b) {
                            arrays_log_temp_data.Add (string.Format ("{0}/{1} = {2} - (0x{3:X8}) {4}",
                                                    var_bit.Var.Name, var_bit.Index, b, value, var_bit.Name));
                        }
                        var_bit.Prev_Value = b;
                    }

                    string  f;
                    foreach (XML_Var_BitSet var_bitset in var.BitSets) {
                        // length is 2 to the power of the bit set's width, so length - 1 is its
                        // mask; e.g. Start = 4 and Length = 3 give (value >> 4) & 7, stored in
                        // ceil(3/8) = 1 byte.
                        uint    length = (uint)(Math.Pow(2.0, var_bitset.Length));
                        b          = (value >> var_bitset.Start) & (length - 1);

                        if (write_subparams_to_tt) {
                            if (!_used_heads.Contains(var_bitset)) {
                                _used_heads.Add(var_bitset);
                            }
                            d = new Data();
                            d.ID = var_bitset.ID;

                            data_size = (int)Math.Ceiling(var_bitset.Length / 8.0); 
                            d.size  = (ushort)(data_size + 8);
                            d.data = new byte[data_size];
                            for (int a = 0; a < data_size; a++) {
                                d.data [a] = (byte)(b >> 8 * a & 0xFF);
                            }

                            d.value = b;
                            all_data.Add(d);
                        }

                        // A value with no entry in the Values table gives an empty description
                        // rather than an error.
                        if (var_bitset.Values.Count > 0) {
                            if (var_bitset.Values.ContainsKey((int)b)) {
                                f = var_bitset.Values [(int)b];
                            } else {
                                f = String.Empty;
                            }
                        } else {
                            f = String.Empty;
                        }

                        if (write_csv_file) {
                            csv_temp_data.Add (string.Format ("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}", var_bitset.Name, b, "", "", f, ""));
                        }

                        // Same first-seen and change rule as for single bits; the log shows the
                        // bit range, e.g. Start = 4 and Length = 3 print 4-6.
                        if (var_bitset.Prev_Value == null ? b != 0 : var_bitset.Prev_Value != b) {
                            arrays_log_temp_data.Add (string.Format ("{0}/{1}-{2} = {3} - (0x{4:X8}) {5} - {6}", 
                                                var_bitset.Var.Name, var_bitset.Start, var_bitset.Start + var_bitset.Length - 1,
                                                b, value, var_bitset.Name, f));
                        }
                        var_bitset.Prev_Value = b;
                    }
                }
            }
        }

        // Frame time from the tick count; every record and line of this frame shares it.
        float ms = tacs * 0.0512f;

        for (int i = 0; i < all_data.Count; i++) {
            all_data[i].time = ms;
            // Every record goes to the tt stream; the bin form is built for each record but
            // written only when _write_bin_file is set.
            byte[]  tt_data = all_data[i].Get_Data();
            tt_stream.Write(tt_data, 0, tt_data.Length);

            byte[]  bin_data = all_data[i].Get_Bin_Data();
            if (_write_bin_file) {
                bin_stream.Write(bin_data, 0, bin_data.Length);
            }
        }

        for (int i = 0; i < csv_temp_data.Count; i++) {
            // Text lines are written after the binary records, each prefixed by the frame time.
            tt_csv.WriteLine (@"""{0}"";{1}", ms, csv_temp_data [i]);
        }
        for (int i = 0; i < arrays_log_temp_data.Count; i++) {
            // The change log prints the time left-aligned in eight columns with two decimals, so
            // 0.1536 appears as 0.15.
            sign_writer.WriteLine("{0,-8:f2} | {1}", ms, arrays_log_temp_data [i]);
        }

        // Counts only frames whose array code was found in the template.
        _decoded_kadrs++;
    }

    /// <summary>
    /// Outcome of one ReadKadr call: the words collected, how many there are, and whether a full
    /// frame of sixteen was read.
    /// </summary>
    private class ReadResult
    {
        public uint []  Data;
        public int      Cnt;
        public bool     Result;
    }

    /// <summary>
    /// Reads one frame from the current stream position. It skips words until one carries the mark,
    /// keeps that word as word 0, then takes fifteen more unmarked words. A marked word before that
    /// ends the attempt with Result false, and so does running out of whole words; the caller then
    /// ignores the partial words.
    /// </summary>
    private ReadResult ReadKadr (BinaryReader rdr)
    {
        ReadResult res_rd = new ReadResult {
            Data = new uint[16],
            Result = false,
            Cnt = 0
        };

        bool found = false;

        while (!found) {
            if (rdr.BaseStream.Length - rdr.BaseStream.Position >= sizeof(uint)) {
                uint temp = rdr.ReadUInt32();

                // Only the low byte decides; the upper 24 bits of a marked word are kept as data,
                // and word 0 carries the array code in them.
                bool temp_32_mark = (temp & 0x0000_00FFu /*0b_0000_0000_0000_0000_0000_0000_1111_1111U*/) == 0b_0101_0111U;

                if (res_rd.Cnt == 0) {
                    if (temp_32_mark == false) {
                        bad_words++;
                        continue;
                    }

                    res_rd.Data [res_rd.Cnt] = temp;
                    res_rd.Cnt++;
                    continue;
                }

                if (temp_32_mark == true) {
                    // Stepping back one word lets the next call start its frame on this mark
                    // instead of losing it.
                    rdr.BaseStream.Seek(-1 * sizeof(uint), SeekOrigin.Current);
                    res_rd.Result = false;
                    found = true;
                    bad_words++;
                    continue;
                }
                res_rd.Data [res_rd.Cnt] = temp;
                res_rd.Cnt++;
                if (res_rd.Cnt >= 16) {
                    found = true;
                    res_rd.Result = true;
                }
                continue;
            }
            // Fewer than four bytes remain, so no further word can be read and the frame is left
            // incomplete.
            found = true;
        }
        return res_rd;
    }

    /// <summary>
    /// Runs the whole conversion. Counters are reset and the template is loaded first, then frames
    /// are read until fewer than four bytes remain; any trailing bytes shorter than a word are
    /// ignored.
    /// </summary>
    public override void Convert(
                            bool    write_subparams_to_tt, 
                            bool    write_csv_file, 
                            bool    write_arrays_file,
                            bool    check_time_overflows,
                            bool    write_bin_file = true,
                            bool    only_bin_file = false
    )
    {
        _decoded_kadrs  = 0;
        bad_words       = 0;
        _write_bin_file = write_bin_file;

        Template_XML    tmpl;

        try {
            // The template is read from the tfd and erfd names given to the constructor; a load
            // failure reaches the caller before any file is opened.
            tmpl = new Template_XML(_tfd_file_name, _erfd_file_name, null);
        } catch (Exception e) {
            throw e;
        }

        var a = new TT(_tt_file_name);

        uint[]          arr;
        arr     = new uint[16];

        using (FileStream fs_read = new FileStream(_src_file_name, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            using (BinaryReader rdr = new BinaryReader(fs_read)) {

                // The tt file is created fresh, replacing any existing one, and so is the bin file
                // when bin output is on; otherwise fs_bin stays null and Parse_Array does not
                // write to it.
                using (FileStream fs_tt = new FileStream(_tt_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read)) {
                    FileStream      fs_bin = null;
                    if (_write_bin_file) {
                        fs_bin = new FileStream(_bin_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    }

                    using (StreamWriter sw_sign = new StreamWriter(_sign_txt_file_name, false, Text_Files_Encoding)) {

                        StreamWriter    sw_csv = null;
                        if (write_csv_file) {
                            sw_csv = new StreamWriter(_csv_file_name, false, Text_Files_Encoding);
                            // The CSV header names the columns time, name, value, raw value, array
                            // word, comment and scale, in the order Parse_Array writes them.
                            sw_csv.WriteLine(@"""Время"";""Название"";""Значение"";""Значение (исходное)"";""Слово массива"";""Комментарий"";""Масштаб""");
                        }

                        StreamWriter    sw_arrays = null;
                        StreamWriter    sw_arrays_log = null;
                        if (write_arrays_file) {
                            sw_arrays = new StreamWriter(_arrays_txt_file_name, false, Text_Files_Encoding);
                            sw_arrays_log = new StreamWriter(_log_file_name, false, Text_Files_Encoding);
                        }
                        {
                            Log.Write("Начало обработки");

                            int     kadr_cnt = 0;
                            while (rdr.BaseStream.Length - rdr.BaseStream.Position >= sizeof(uint)) {

                                // A failed read yields no frame; the loop goes on from where
                                // ReadKadr left the stream, so a frame cut short by a mark is
                                // retried from that mark.
                                ReadResult     rr = ReadKadr(rdr);
                                if (rr.Result) {
                                    arr = rr.Data;
                                    // kadr_cnt counts every complete sixteen-word frame, while
                                    // _decoded_kadrs counts only those with a known array code.
                                    kadr_cnt++;

                                    Parse_Array (tmpl, fs_tt, fs_bin, sw_csv, write_csv_file, sw_sign, arr, write_subparams_to_tt);

                                    // Raw dump: the arrays file gets the tick count and array code
                                    // followed by all sixteen words in hex, and the log file gets
                                    // the same words with their indices.
                                    if (write_arrays_file) {
                                        int sd_code = (int)(arr[0] & 0x0F800000 /*0b_0000_1111_1000_0000_0000_0000_0000_0000*/) >> 23;
                                        uint tacs = (arr[1] & 0x7FFF_E000 /*0b_0111_1111_1111_1111_1110_0000_0000_0000*/) >> 13;
                                        sw_arrays.Write(string.Format("{0,8} №{1,2} СД: ", tacs, sd_code));
                                        for (int i = 0; i < arr.Length; i++) {
                                            sw_arrays_log.Write(" {0,2}:{1:X08}", i, arr [i]);
                                        }
                                        sw_arrays_log.WriteLine();
                                        for (int i = 0; i < arr.Length; i++) {
                                            sw_arrays.Write("{0}:{1:X08} ", i, arr [i]);
                                        }
                                        sw_arrays.WriteLine();
                                    }
                                }
                            }

                            // Summary counts for the general log: frames seen, frames decoded, bad
                            // words, and distinct parameters and sub-parameters.
                            Log.Write("Всего просмотрено кадров: " + kadr_cnt);
                            Log.Write("Всего разобрано кадров: " + _decoded_kadrs);
                            Log.Write("Всего \"плохих\" слов данных: " + bad_words);
                            Log.Write("Всего найдено параметров и субпараметров: " + _used_heads.Count);

                            if (write_csv_file) {
                                sw_csv.Flush();
                                sw_csv.Close();
                            }

                            if (write_arrays_file) {
                                sw_arrays.Flush();
                                sw_arrays.Close();
                                sw_arrays_log.Flush();
                                sw_arrays_log.Close();
                            }

                            // Hands the template and both output streams to Write_Head_And_Close
                            // only after every frame has been written.
                            Write_Head_And_Close(tmpl, fs_tt, fs_bin);
                        }
                    }
                }
            }
        }
    }
}
