/*
 * Picks out abonent 14 frames for the base MKO converter and gives each known format and
 * subaddress pair a seven-character array name, or null otherwise. Frames are checked with the
 * same wrapping checksum used for BUPR and SIB.
 */
using System.Xml.Serialization;

public class BSU506_OES : Converter_Base_MKO
{
    public BSU506_OES(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true) :
        base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 14;
    }

    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        if (kadr.Abonent != _abonent)
            return null;

        bool is_mo = kadr.MKO_Format == 1 && kadr.Podadres == 1;
        bool is_moe = kadr.MKO_Format == 1 && kadr.Podadres == 2;
        bool is_moie = kadr.MKO_Format == 2 && kadr.Podadres == 17;
        bool is_moi1 = kadr.MKO_Format == 2 && kadr.Podadres == 18;
        // Subaddresses 19 to 28 become parts 1 to 10, padded to width 2. So 19 gives 'moi2  1' and
        // 28 gives 'moi2 10', both seven characters like the other names.
        bool is_moi2 = kadr.MKO_Format == 2 && (kadr.Podadres >= 19 && kadr.Podadres <= 28);

        string arr_name = null;

        if (is_mo)
            arr_name = "mo     ";
        else if (is_moe)
            arr_name = "moe    ";
        else if (is_moie)
            arr_name = "moie   ";
        else if (is_moi1)
            arr_name = "moi1   ";
        else if (is_moi2)
            arr_name = string.Format("moi2 {0,2}", kadr.Podadres - 18);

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
        // A frame passes only when its last word equals the 16-bit wrapping sum of the rest plus
        // 1.
        return ((ushort)(arr_sum + 1) == dozu[len - 1]);
    }
}
