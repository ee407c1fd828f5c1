using cs_converter;
using System;

/// <summary>
/// Конвертер для АСН
/// </summary>
public class BSU506_ASN : Converter_Base_MKO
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
    /// <param name="slice_tt">True, если результирующие файлы порезать на части.</param>
    /// <param name="tt_with_comments">True, если сгенерировать TT с именами и комментариями.</param>
    public BSU506_ASN(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, Boolean is_amk_tmi = false, Boolean ignore_ks_errors = false, Boolean slice_tt = false, Boolean tt_with_comments = true)
            : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 5;
    }

    /// <summary>
    /// Maps a frame to an array name, or null when the frame is not one this device decodes.
    /// </summary>
    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        if (kadr.Abonent != _abonent)
        {
            return null;
        }
        // Format 1 subaddresses 1..4 and format 2 subaddresses 17..21 are recognised; any other
        // combination returns null.
        Boolean is_ma1 = kadr.MKO_Format == 1 && kadr.Podadres == 1;
        Boolean is_ma2 = kadr.MKO_Format == 1 && kadr.Podadres == 2;
        Boolean is_ma3 = kadr.MKO_Format == 1 && kadr.Podadres == 3;
        Boolean is_maeg = kadr.MKO_Format == 1 && kadr.Podadres == 4;

        Boolean is_mai1 = kadr.MKO_Format == 2 && kadr.Podadres == 17;
        Boolean is_mai2 = kadr.MKO_Format == 2 && kadr.Podadres == 18;
        Boolean is_mait1 = kadr.MKO_Format == 2 && kadr.Podadres == 19;
        Boolean is_mait2 = kadr.MKO_Format == 2 && kadr.Podadres == 20;
        Boolean is_mait3 = kadr.MKO_Format == 2 && kadr.Podadres == 21;

        string name = null;
        if (is_ma1 == true)
        {
            // Names are space-padded to five characters; the template lookup is assumed to use the
            // same padded form.
            name = "ma1  ";
        }
        else if (is_ma2 == true)
        {
            name = "ma2  ";
        }
        else if (is_ma3 == true)
        {
            name = "ma3  ";
        }
        else if (is_maeg == true)
        {
            name = "maeg ";
        }
        else if (is_mai1 == true)
        {
            name = "mai1 ";
        }
        else if (is_mai2 == true)
        {
            name = "mai2 ";
        }
        else if (is_mait1 == true)
        {
            name = "mait1";
        }
        else if (is_mait2 == true)
        {
            name = "mait2";
        }
        else if (is_mait3 == true)
        {
            name = "mait3";
        }
        return name;
    }

    /// <summary>
    /// The last data word holds the 16-bit wrapping sum of all preceding words plus 1; e.g. words
    /// 0x0001, 0x0002 need 0x0004.
    /// </summary>
    protected override Boolean KS_Ok(Storage_Kadr kadr)
    {
        UInt16[] data = kadr.GetData();
        UInt16 contr_sum = 0;
        Int32 lenn = data.Length;
        for (Int32 iter = 0; iter < lenn - 1; iter++)
        {
            contr_sum += data[iter];
        }
        return (UInt16)(contr_sum + 1) == data[lenn - 1];
    }
}
