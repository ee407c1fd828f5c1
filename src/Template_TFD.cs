using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;

public class Template_TFD
{
    TT_Head[] _template_dig_head;
    TT_Arr[] _template_dig_arr;

    TT_Sign_Word[] _template_sig_head;
    TT_Sign_Array[] _template_sig_arr;

    public Template_TFD (string file_name_digit, string file_name_sign)
    {
        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
        ns.Add("", "");

        using (Stream st1 = new FileStream(file_name_digit, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            XmlSerializer x1 = new XmlSerializer(typeof(TFD_Telemetry_data_file));

            TFD_Telemetry_data_file tdf = x1.Deserialize(st1) as TFD_Telemetry_data_file;
            // IDs restart here, so each template numbers its variables from the same base and
            // array words can refer to them by Id.
            TT_Head.Reset_ID();
            _template_dig_head = new TT_Head[tdf.Variable_Description.Vars.Length];

            for (int i = 0; i < tdf.Variable_Description.Vars.Length; i++)
            {
                TT_Head thd = new TT_Head(tdf.Variable_Description.Vars[i]);
                _template_dig_head[i] = thd;

            }//for (int i = 0; i < tdf.Variable_Description.Vars.Length; i++)

            _template_dig_arr = new TT_Arr[tdf.Arrays_Description.Arrays.Length];

            for (int i = 0; i < tdf.Arrays_Description.Arrays.Length; i++)
            {
                TFD_ARR ttar = tdf.Arrays_Description.Arrays[i];

                TT_Arr tta = new TT_Arr();
                tta.Set_Number(ttar.Number);

                foreach (TFD_WRD wrd in ttar.Words)
                {
                    TT_Arr_Word tw = new TT_Arr_Word();

                    int index = wrd.Number;
                    tw.name = wrd.name;
                    tw.beg = wrd.beg;
                    tw.qntt = wrd.qntt;
                    tw.varbeg = wrd.var_beg;


                    // Links the word to its variable by name. If no name matches, ID keeps its
                    // default; with duplicate names the first match wins.
                    for (int j = 0; j < _template_dig_head.Length; j++)
                    {
                        if (_template_dig_head[j].Name == tw.name) { tw.ID = _template_dig_head[j].Id; break; }

                    }//for (int j = 0; j < _template_dig_head.Length; j++)

                    // The word's own Number decides its slot in the array, not its order in the
                    // XML.
                    tta.Set_Word(index, tw);

                }//foreach (TFD_WRD wrd in ttar.Words)

                _template_dig_arr[i] = tta;

            }//for (int i = 0; i < tdf.Arrays_Description.Arrays.Length; i++)

        }//using (Stream st1 = new FileStream(file_name_digit, FileMode.Open, FileAccess.Read, FileShare.Read))


        // *************** Sign format ***************


        {
            using (Stream st2 = new FileStream(file_name_sign, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                XmlSerializer x2 = new XmlSerializer(typeof(ERFD_ReportFormatDescr));

                ERFD_ReportFormatDescr efd = x2.Deserialize(st2) as ERFD_ReportFormatDescr;

                // Each Var in the sign file becomes one sign word; Bits and Bitsets may each be
                // absent.
                _template_sig_head = new TT_Sign_Word[efd.Vars.DigitalSets.Vars.Length];

                for (int i = 0; i < efd.Vars.DigitalSets.Vars.Length; i++)
                {
                    TT_Sign_Word sw = new TT_Sign_Word();
                    ERFD_Var var = efd.Vars.DigitalSets.Vars[i];

                    sw.name = var.origName;

                    if (var.Bits != null)
                    {
                        foreach (ERFD_Bit bit in var.Bits)
                        {
                            TT_ComboSign cs = new TT_ComboSign();

                            // A single bit is a one-bit field shown with format code 1, the same
                            // code as "dec".
                            cs.length = 1;
                            cs.show = 1;
                            cs.index = bit.index;
                            cs.name = bit.signalName;

                            sw.signs.Add(cs);

                        }//foreach (ERFD_Bit bit in var.Bits)

                    }//if (var.Bits != null)

                    if (var.Bitsets != null)
                    {
                        foreach (ERFD_Bitset bitset in var.Bitsets)
                        {
                            TT_ComboSign cs = new TT_ComboSign();
                            cs.index = bitset.start;
                            cs.length = bitset.len;
                            cs.name = bitset.name;

                            // Codes: bin 0, dec 1, hex 2, oct 3. Any other text leaves show at its
                            // default, and a missing show attribute makes ToLower throw.
                            switch (bitset.show.ToLower())
                            {
                                case "bin": cs.show = 0; break;
                                case "dec": cs.show = 1; break;
                                case "hex": cs.show = 2; break;
                                case "oct": cs.show = 3; break;

                            }//switch (bitset.show.ToLower())

                            if (bitset.States != null)
                            {
                                foreach (ERFD_Bitset_State bstate in bitset.States)
                                {
                                    TT_ComboSign csign = new TT_ComboSign();

                                    csign.value = bstate.val;
                                    csign.name = bstate.name;

                                    cs.combos.Add(csign);

                                }//foreach (ERFD_Bitset_State bstate in bitset.States)

                            }//if (bitset.States != null)

                            sw.signs.Add(cs);

                        }//foreach (ERFD_Bitset bitset in var.Bitsets)

                    }//if (var.Bitsets != null)

                    _template_sig_head[i] = sw;

                }//for (int i = 0; i < efd.Vars.DigitalSets.Vars.Length; i++)


            }//using (Stream st2 = new FileStream(file_name_sign, FileMode.Open, FileAccess.Read, FileShare.Read))

            // Run after both files are read: it joins the digital arrays to the sign words, so one
            // sign array is built for each digital array.
            _template_sig_arr = new TT_Sign_Array[_template_dig_arr.Length];

            for (int num = 0; num < _template_dig_arr.Length; num++)
            {
                TT_Arr ref_arr = _template_dig_arr[num];

                TT_Sign_Array cur_arr = new TT_Sign_Array();

                // Only slots 0 to 15 are scanned, so words stored at any other index get no sign
                // word.
                for (int i = 0; i < 16; i++)
                {
                    if (ref_arr[i] != null)
                    {
                        TT_Sign_Word cur_sw = new TT_Sign_Word();
                        cur_sw.name = ref_arr[i].name;
                        cur_sw.ID = 0;
                        foreach (TT_Sign_Word ref_sw in _template_sig_head)
                        {
                            // TT_Sign_Word's == compares the words by name.
                            if (ref_sw == cur_sw)
                            {
                                // The word takes the template's signs and keeps its own ID, beg,
                                // qntt and varbeg, so a word name in several arrays stays apart.
                                cur_sw.signs = ref_sw.signs;
                                cur_sw.ID = ref_arr[i].ID;

                                cur_sw.beg = ref_arr[i].beg;
                                cur_sw.qntt = ref_arr[i].qntt;
                                cur_sw.varbeg = ref_arr[i].varbeg;

                                break;

                            }//if (ref_sw == cur_sw)

                        }//foreach (TT_Sign_Word ref_sw in _template_sig_head) 

                        cur_arr.Set_Word(i, cur_sw);

                    }//if (ref_arr[i] != null)

                }//for (int i = 0; i < 16; i++)

                cur_arr.Set_Number(ref_arr.Get_Number());

                _template_sig_arr[num] = cur_arr;

            }//for (int num = 0; num < _template_dig_arr.Length; num++)



        }
      


    }//public Template_TFD (string file_name_digit, string file_name_sign)


    /// <summary>
    /// Writes the magic, a 4-byte length and one block per variable. The length is 4 + 53 per
    /// variable, so it assumes every GetData block is 53 bytes; with 10 variables it is 534.
    /// </summary>
    public void Write_Head_All (Stream tt_stream)
    {
        byte[] body_len, f = { 0x54, 0x4D, 0x32, 0x5F };  // TM2_

        // The length is computed before writing and is never patched afterwards, so it must match
        // the bytes GetData really returns.
        uint file_len = (uint) (4 + 53 * _template_dig_head.Length);

        tt_stream.Write(f, 0, 4);

        // BitConverter uses the machine byte order, which on the usual x86 hosts gives a
        // little-endian length.
        body_len = BitConverter.GetBytes(file_len);
        tt_stream.Write(body_len, 0, 4);

        for (int i = 0; i < _template_dig_head.Length; i++)
        {
            byte[] b = _template_dig_head[i].GetData();

            tt_stream.Write(b, 0, b.Length);

        }//for (int i = 0; i < _template_dig_head.Length; i++)


        tt_stream.Flush();

    }//public void Write_Head_All (Stream tt_stream)

    /// <summary>
    /// Same layout as Write_Head_All but only for the given heads, in list order; an empty list
    /// writes just the 8-byte prefix with a length of 4.
    /// </summary>
    public void Write_Head_Used(Stream tt_stream, List<TT_Head> heads)
    {
        byte[] body_len, f = { 0x54, 0x4D, 0x32, 0x5F };  // TM2_

        uint file_len = (uint)(4 + 53 * heads.Count);

        tt_stream.Write(f, 0, 4);

        body_len = BitConverter.GetBytes(file_len);
        tt_stream.Write(body_len, 0, 4);

        for (int i = 0; i < heads.Count; i++)
        {
            byte[] b = heads[i].GetData();

            tt_stream.Write(b, 0, b.Length);

        }//for (int i = 0; i < heads.Count; i++)


        tt_stream.Flush();

    }//public void Write_Head_Used(Stream tt_stream, List<TT_Head> heads) 

    /// <summary>
    /// Returns an empty array numbered -1 instead of null when no number matches; callers test
    /// Get_Number() for -1.
    /// </summary>
    public TT_Arr Find_Array(int arr_num)
    {
        for (int i = 0; i < _template_dig_arr.Length; i++)
        {
            if (_template_dig_arr[i].Get_Number() == arr_num)

                return _template_dig_arr[i];


        }//for (int i = 0; i < _template_dig_arr.Length; i++)

        TT_Arr t_arr = new TT_Arr();
        t_arr.Set_Number(-1);

        return t_arr;

    }//public TT_Arr Find_Array(int arr_num)


    /// <summary>
    /// The id is used straight as an index, so it only finds the right head while Ids follow load
    /// order from the reset.
    /// </summary>
    public TT_Head Get_Head(int id)
    {
        return _template_dig_head[id];

    }//public TT_Head Get_Head(int id)


    /// <summary>
    /// Same lookup rule as Find_Array, with -1 as the not-found number.
    /// </summary>
    public TT_Sign_Array Find_Sign_Array(int arr_num)
    {
        for (int i = 0; i < _template_sig_arr.Length; i++)
        {
            if (_template_sig_arr[i].Get_Number() == arr_num)

                return _template_sig_arr[i];


        }//for (int i = 0; i < _template_sig_arr.Length; i++)

        TT_Sign_Array t_arr = new TT_Sign_Array();
        t_arr.Set_Number(-1);

        return t_arr;

    }//public TT_Sign_Array Find_Sign_Array(int arr_num)


}//public class Template_TFD
