/*
 * Picks out abonent 4 frames for the base MKO converter. Five format and subaddress pairs get
 * four-character array names, and all other frames get null. A frame passes when its last word
 * equals the 16-bit wrapping sum of the rest plus 1, except mti2 frames, which always pass.
 */
using System.Xml.Serialization;

public class BSU506_TPS : Converter_Base_MKO
{
    public BSU506_TPS(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true) :
        base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 4;
    }

    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        if (kadr.Abonent != _abonent)
            return null;

        bool is_mt = kadr.MKO_Format == 1 && kadr.Podadres == 1;
        bool is_mte = kadr.MKO_Format == 1 && kadr.Podadres == 2;
        bool is_mtie = kadr.MKO_Format == 2 && kadr.Podadres == 17;
        bool is_mti1 = kadr.MKO_Format == 2 && kadr.Podadres == 18;
        // Under format 2, only subaddress 20 is mti2; subaddress 19 gets no name.
        bool is_mti2 = kadr.MKO_Format == 2 && kadr.Podadres == 20;

        string arr_name = null;

        if (is_mt)
            arr_name = "mt  ";
        else if (is_mte)
            arr_name = "mte ";
        else if (is_mtie)
            arr_name = "mtie";
        else if (is_mti1)
            arr_name = "mti1";
        else if (is_mti2)
            arr_name = "mti2";

        return arr_name;
    }

    protected override bool KS_Ok(Storage_Kadr kadr)
    {
        // Контроль контрольной суммы данных в массиве mti2 отключен
        bool is_mti2 = kadr.MKO_Format == 2 && kadr.Podadres == 20;
        if (is_mti2) return true;

        var dozu = kadr.GetData();
        ushort arr_sum = 0;
        int len = dozu.Length;
        for (int i = 0; i < len - 1; i++)
        {
            arr_sum += dozu[i];
        }
        // For example, the words 0x0001, 0x0002, 0x0004 pass, since 1 + 2 + 1 = 4.
        return ((ushort)(arr_sum + 1) == dozu[len - 1]);
    }
}
