/*
 * Picks out abonent 8 frames for the base MKO converter. Subaddress 1 is named mdrc in format 1
 * and mdtm in format 2, and every other frame gets null. Frames are checked with a wrapping
 * checksum.
 */
using System.Xml.Serialization;

public class BSU506_BUPR : Converter_Base_MKO
{
    public BSU506_BUPR(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true) :
        base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 8;
    }

    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        if (kadr.Abonent != _abonent)
            return null;

        bool is_mdrc = kadr.Podadres == 1 && kadr.MKO_Format == 1;
        bool is_mdtm = kadr.Podadres == 1 && kadr.MKO_Format == 2;
        string arr_name = null;
        if (is_mdrc)
            arr_name = "mdrc";
        else if (is_mdtm)
            arr_name = "mdtm";

        return arr_name;
    }
    protected override bool KS_Ok(Storage_Kadr kadr)
    {
        var dozu = kadr.GetData();
        ushort arr_sum = 0;
        int len = dozu.Length;
        for (int i = 0; i < len - 1; i++)
        {
            arr_sum += dozu[i];
        }
        // The last word must equal the 16-bit wrapping sum of the other words plus 1. For example,
        // 0xFFFF and 0x0002 sum to 0x0001, so a last word of 0x0002 passes.
        return ((ushort)(arr_sum + 1) == dozu[len - 1]);
    }
}
