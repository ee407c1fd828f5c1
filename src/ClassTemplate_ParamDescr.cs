/*
 * Describes template parameters and their bit subparameters, and encodes each as a fixed-size
 * binary header. Parameters and subparameters take their IDs from one static counter in XML_Var,
 * so IDs are unique only until Reset_IDs is called. Each GetData override builds a 53-byte record
 * in the same field order. Write_Head_Used counts on that size and uses Get_Description for its
 * text records. The code-mapping methods turn the template's type and display strings into numeric
 * codes. Unknown strings fall back to a default code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Базовый класс для описания параметров
/// </summary>
public abstract class I_TT_Head_With_ID
{
    /// <summary>
    /// Уникальный в пределах сессии ID параметра
    /// </summary>
    public ushort ID;

    /// <summary>
    /// Text that Write_Head_Used encodes in Windows-1251 as this head's description record.
    /// </summary>
    public abstract String Get_Description();

    /// <summary>
    /// Must return exactly 53 bytes, because Write_Head_Used computes the stream length as 53 bytes
    /// per head.
    /// </summary>
    public abstract byte[] GetData();
}

///<summary>
/// Описание параметра
/// </summary>
public class XML_Var : I_TT_Head_With_ID
{
    /// <summary>
    /// One counter serves every parameter and subparameter, so bit and bitset IDs continue the
    /// numbering of the parameters loaded before them.
    /// </summary>
    private static UInt16 NEXT_ID = 1;

    public String Name;

    public int Size;
    public String Type;
    public double Coeff;
    public String Show;
    public String Comment;

    /// <summary>
    /// Предыдущее значение параметра
    /// </summary>
    public UInt32? Prev_Value;

    /// <summary>
    /// Сбросить ID при загрузке новых шаблонов
    /// </summary>
    public static void Reset_IDs()
    {
        NEXT_ID = 1;
    }

    /// <summary>
    /// Post-increment returns the current value and then advances it: after a reset the first call
    /// gives 1 and the next gives 2. In an unchecked context the UInt16 wraps to 0 after 65535.
    /// </summary>
    public static UInt16 Get_Next_ID()
    {
        return NEXT_ID++;
    }

    public override string Get_Description()
    {
        return Comment;
    }

    public override String ToString()
    {
        return Name;
    }

    /// <summary>
    /// Matching ignores case. Any other string gets 0, the same code as "unsigned". A null Type
    /// throws on ToLower.
    /// </summary>
    public byte Get_TT_Type()
    {
        switch (Type.ToLower())
        {
            case "unsigned": return 0;
            case "signed": return 1;
            case "float": return 2;
            default:
                return 0;
        }
    }

    public Type_enum Get_TT_Type_enum()
    {
        switch (Type.ToLower())
        {
            case "unsigned": return Type_enum.Беззнаковый;
            case "signed": return Type_enum.Знаковый;
            case "float": return Type_enum.Float;
            default:
                return Type_enum.Беззнаковый;
        }
    }

    /// <summary>
    /// Matching ignores case. An unrecognised display string falls back to 1, the DEC code.
    /// </summary>
    public byte Get_TT_Show()
    {
        switch (Show.ToUpper())
        {
            case "BIN": return 0;
            case "DEC": return 1;
            case "HEX": return 2;
            case "OCT": return 3;
            default:
                return 1;
        }
    }

    /// <summary>
    /// This uses a different code set from Get_TT_Show. For example, "hex" gives 0 here but 2
    /// there, and an unknown string gives 0.
    /// </summary>
    public int Get_SBL_OutFmt()
    {
        switch (Show.ToUpper())
        {
            case "BIN": return 1;
            case "DEC": return 4;
            case "HEX": return 0;
            case "OCT": return 2;
            default:
                return 0;
        }
    }

    /// <summary>
    /// The code depends on both type and bit size: unsigned 8 gives 6, signed 16 gives 5, and float
    /// 32 gives 1. A size not listed gives 4 for integers and 0 for float.
    /// </summary>
    public int Get_SBL_Type()
    {
        switch (Type.ToLower())
        {
            case "unsigned": if (Size == 8) return 6; else if (Size == 16) return 4; else if (Size == 32) return 2; else return 4;
            case "signed": if (Size == 8) return 7; else if (Size == 16) return 5; else if (Size == 32) return 3; else return 4;
            case "float": if (Size == 32) return 1; else return 0;
            default: return 0;
            
        }
    }

    public Show_enum Get_TT_Show_enum()
    {
        switch (Show.ToUpper())
        {
            case "BIN": return Show_enum.Двоичный;
            case "DEC": return Show_enum.Десятичный;
            case "HEX": return Show_enum.Шестнадцатеричный;
            case "OCT": return Show_enum.Восьмеричный;
            default:
                return Show_enum.Десятичный;
        }
    }

    /// <summary>
    /// Layout trace: 2 (ID) + 1 (show) + 1 (type) + 8 (coefficient) + 1 (size) + 10 (five words of
    /// 1) + 1 (name length) + 29 (name plus zero padding) = 53 bytes.
    /// </summary>
    public override byte[] GetData()
    {
        List<byte> b = new List<byte>(53);
        // BitConverter writes the ID in the machine's byte order.
        b.AddRange(BitConverter.GetBytes(ID));
        b.Add(Get_TT_Show());
        b.Add(Get_TT_Type());
        b.AddRange(BitConverter.GetBytes(Coeff));
        // Only the low byte of Size is kept.
        b.Add((byte)Size);
        byte[] b1 = BitConverter.GetBytes((ushort)1);
        b.AddRange(b1);
        b.AddRange(b1);
        b.AddRange(b1);
        b.AddRange(b1);
        b.AddRange(b1);
        // Characters outside ASCII are encoded as '?'.
        byte[] name = Encoding.ASCII.GetBytes(Name);
        b.Add((byte)name.Length);
        b.AddRange(name);
        // The name and padding together always take 29 bytes, so the name must encode to at most
        // 29 bytes. A longer name makes the array size negative and throws.
        byte[] nul = new byte[30 - name.Length - 1];
        b.AddRange(nul);
        return b.ToArray();
    }

    /// <summary>
    /// Битовые подпараметры. +признаки
    /// </summary>
    public List<XML_Var_Bit> Bits = new List<XML_Var_Bit>();
    /// <summary>
    /// Filled from the sign template by Template_XML. Each entry gets its own ID from the shared
    /// counter.
    /// </summary>
    public List<XML_Var_BitSet> BitSets = new List<XML_Var_BitSet>();
}


public abstract class XML_Var_Subparam : I_TT_Head_With_ID
{
    /// <summary>
    /// Owning parameter. XML_Var_Bit reads its Name in GetData and ToString, so it must be set
    /// before either is called.
    /// </summary>
    public XML_Var Var;
    /// <summary>
    /// Название битового подпараметра
    /// </summary>
    public String Name;

    /// <summary>
    /// Предыдущее значение параметра
    /// </summary>
    public UInt32? Prev_Value;

    /// <summary>
    /// Маркер того, что субпараметр был удален. В идеале их сразу удалять, но из-за баги движения быстрых клавиш, начну сначала выставлять такие маркеры
    /// </summary>
    public bool IsDeleted;
}


public class XML_Var_Bit : XML_Var_Subparam
{
    /// <summary>
    /// Номер бита
    /// </summary>
    public int Index;

    public override String Get_Description()
    {
        return Name;
    }

    /// <summary>
    /// Uses the same 53-byte layout as XML_Var.GetData, with fixed show 1, type 0, coefficient 1
    /// and size 8. Only the ID and the composed name vary.
    /// </summary>
    public override byte[] GetData()
    {
        List<byte> b = new List<byte>(53);
        b.AddRange(BitConverter.GetBytes(ID));
        b.Add((byte)1);
        b.Add((byte)0);
        b.AddRange(BitConverter.GetBytes((double)1));
        b.Add((byte)8);
        byte[] b1 = BitConverter.GetBytes((ushort)1);
        b.AddRange(b1);
        b.AddRange(b1);
        b.AddRange(b1);
        b.AddRange(b1);
        b.AddRange(b1);
        // The index is zero-padded to two digits, so bit 3 of TEST_1 gives "TEST_1/03". The
        // 29-byte name limit applies to this whole composed string.
        byte[] name = Encoding.ASCII.GetBytes(String.Format("{0}/{1:d02}", Var.Name, Index));
        b.Add((byte)name.Length);
        b.AddRange(name);
        byte[] nul = new byte[30 - name.Length - 1];
        b.AddRange(nul);
        return b.ToArray();
    }

    /// <summary>
    /// Matches the name encoded in GetData.
    /// </summary>
    public override string ToString()
    {
        return String.Format("{0}/{1:d02}", Var.Name, Index);
    }
}
