using cs_converter;
using System;

/// <summary>
/// Конвертер для пакета данных КРД.
/// </summary>
public class BSU506_KRD : Converter_Base_MKO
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
    public BSU506_KRD(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, Boolean is_amk_tmi = false, Boolean ignore_ks_errors = false, Boolean slice_tt = false, Boolean tt_with_comments = true)
            : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        _abonent = 13;
    }

    /// <summary>
    /// Only format 1 subaddress 1 and format 2 subaddress 2 yield names; everything else returns
    /// null.
    /// </summary>
    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        // Возвращает имя массива по данным кадра
        if (kadr.Abonent != _abonent)
        {
            return null;
        }
        // КРД1
        Boolean is_md1 = kadr.MKO_Format == 1 && kadr.Podadres == 1;
        // КРД2
        Boolean is_md2 = kadr.MKO_Format == 2 && kadr.Podadres == 2;
        string name = null;
        if (is_md1 == true)
        {
            name = "md1";
        }
        else if (is_md2 == true)
        {
            name = "md2";
        }
        return name;
    }

    /// <summary>
    /// The last word must equal the wrapping sum of the other words plus 1, e.g. 0xFFFF and 0x0001
    /// need 0x0001.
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
