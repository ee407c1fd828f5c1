/*
 * Names every abonent 6 frame of format 2, at any subaddress, sib, and gives null to all others. A
 * frame is accepted when its last word matches the checksum of the rest.
 */
using System.Xml.Serialization;

public class BSU506_SIB : Converter_Base_MKO
{
    public BSU506_SIB(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true) :
        base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 6;
    }

    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        return (kadr.Abonent == _abonent && kadr.MKO_Format == 2) ? "sib" : null;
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
        // The sum wraps at 16 bits before the +1. For example, 0xFFFF and 0x0003 sum to 0x0002, so
        // the last word must be 0x0003.
        return ((ushort)(arr_sum + 1) == dozu[len - 1]);
    }
}
