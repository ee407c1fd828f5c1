/*
 * Picks out abonent 10 frames for the base MKO converter. Format 1 subaddress 2 is named msu,
 * format 2 subaddress 3 is named mus, and every other frame gets null.
 */
using System.Xml.Serialization;

public class BSU506_U233 : Converter_Base_MKO
{
    public BSU506_U233(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true) :
        base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 10;
    }

    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        if (kadr.Abonent != _abonent)
            return null;

        bool is_msu = kadr.MKO_Format == 1 && kadr.Podadres == 2;
        bool is_mus = kadr.MKO_Format == 2 && kadr.Podadres == 3;
        string arr_name = null;
        if (is_msu)
            arr_name = "msu ";
        else if (is_mus)
            arr_name = "mus ";

        return arr_name;
    }

    protected override bool KS_Ok(Storage_Kadr kadr)
    {
        // No checksum is computed, so every frame passes whatever its last word holds.
        return true;
    }
}
