using cs_converter;
using System;

/// <summary>
/// Converter for a device whose abonent number is given at construction rather than fixed.
/// </summary>
public class BSU506_BREO : Converter_Base_MKO
{
    public int NumberOU = 1;

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="src_file_name">Имя файла dat, который нужно расшифровать. Имя должно быть полностью сформированным и существующим.</param>
    /// <param name="tfd_file_name">Имя файла tfd, который используется для конвертирования. Имя должно быть полностью сформированным и существующим.</param>
    /// <param name="erfd_file_name">Имя файла erfd, который используется для конвертирования. Имя должно быть полностью сформированным и существующим.</param>
    /// <param name="tt_file_name">Имя результирующего файла tt.</param>
    /// <param name="number_ou">Номер ОУ.</param>
    /// <param name="is_amk_tmi">True, если файл с АМК-ТМИ, false - для файла с КРС.</param>
    /// <param name="ignore_ks_errors">True, если игнорировать ошибки контрольной суммы.</param>
    /// <param name="slice_tt">True, если результирующие файлы порезать на части.</param>
    /// <param name="tt_with_comments">True, если сгенерировать TT с именами и комментариями.</param>
    public BSU506_BREO(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, int number_ou, Boolean is_amk_tmi = false, Boolean ignore_ks_errors = false, Boolean slice_tt = false, Boolean tt_with_comments = true)
            : base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
    {
        NumberOU = number_ou;
        // The abonent is taken from number_ou, so one class serves several terminals on the bus.
        _abonent = number_ou;
    }

    /// <summary>
    /// Format 1 subaddresses 1..4 and 9..28 and format 2 subaddresses 5..8 map to names; others
    /// return null.
    /// </summary>
    protected override string Get_Array_Name(Storage_Kadr kadr)
    {
        // Возвращает имя массива по данным кадра
        if (kadr.Abonent != _abonent)
        {
            return null;
        }

        // КРС1
        Boolean is_mn1 = kadr.Podadres == 1 && kadr.MKO_Format == 1;
        // КРС2
        Boolean is_mn2 = kadr.Podadres == 2 && kadr.MKO_Format == 1;
        // КРС3
        Boolean is_mn3 = kadr.Podadres == 3 && kadr.MKO_Format == 1;
        // КРС4
        Boolean is_mn4 = kadr.Podadres == 4 && kadr.MKO_Format == 1;
        // КРЛ1
        Boolean is_mr1 = kadr.Podadres == 5 && kadr.MKO_Format == 2;
        // КРЛ2
        Boolean is_mr2 = kadr.Podadres == 6 && kadr.MKO_Format == 2;
        // КРЛ3
        Boolean is_mrt1 = kadr.Podadres == 7 && kadr.MKO_Format == 2;
        // КРЛ4
        Boolean is_mrt2 = kadr.Podadres == 8 && kadr.MKO_Format == 2;
        // КРС_ПЗ_01 ... КРС_ПЗ_20
        Boolean is_mnpz = kadr.MKO_Format == 1 && kadr.Podadres >= 9 && kadr.Podadres <= 28;
        string name = null;
        if (is_mn1 == true)
        {
            // Names are padded to seven characters, the width of the numbered "mnpz NN" form.
            name = "mn1    ";
        }
        else if (is_mn2 == true)
        {
            name = "mn2    ";
        }
        else if (is_mn3 == true)
        {
            name = "mn3    ";
        }
        else if (is_mn4 == true)
        {
            name = "mn4    ";
        }
        else if (is_mr1 == true)
        {
            name = "mr1    ";
        }
        else if (is_mr2 == true)
        {
            name = "mr2    ";
        }
        else if (is_mrt1 == true)
        {
            name = "mrt1   ";
        }
        else if (is_mrt2 == true)
        {
            name = "mrt2   ";
        }
        else if (is_mnpz == true)
        {
            // Subaddresses 9..28 become numbers 1..20 right-aligned in two places, e.g. 9 gives
            // "mnpz  1".
            name = String.Format("mnpz {0,2}", kadr.Podadres - 8);
        }
        return name;
    }

    protected override Boolean KS_Ok(Storage_Kadr kadr)
    {
        // Контрольная сумма для пакетов КРС с под адресом от КРС_ПЗ_01 до КРС_ПЗ_20 вычислению не подлежит
        Boolean is_mnpz = kadr.MKO_Format == 1 && kadr.Podadres >= 9 && kadr.Podadres <= 28;
        // These subaddresses carry no checksum, so they always pass and are counted as good.
        if (is_mnpz == true)
        {
            return true;
        }
        UInt16[] data = kadr.GetData();
        UInt16 contr_sum = 0;
        Int32 lenn = data.Length;
        for (Int32 iter = 0; iter < lenn; iter++)
        {
            contr_sum += data[iter];
        }
        // Other frames pass when the wrapping sum of all words, checksum included, equals 0x5555.
        return contr_sum == 0x5555;
    }
}
