using System.Collections.Generic;

/// <summary>
/// Структура описывает внутренний массив записанных телеметрических параметров, который описывает расположение параметров из шаблонной телеметрии.
/// </summary>
public class XML_Array
{
    /// <summary>
    /// Номер массива телеметрии
    /// </summary>
    public int Number;

    /// <summary>
    /// Перечень элементов массива
    /// </summary>
    public List<XML_Array_Word> Variables_List = new List<XML_Array_Word>();

    /// <summary>
    /// Словарь по номеру элемента в массиве телеметрии 
    /// </summary>
    public Dictionary<int, List<XML_Array_Word>> Variables_Dictionary_Num = new Dictionary<int, List<XML_Array_Word>>();

    /// <summary>
    /// Returns a new empty list for an unused element number instead of throwing, so callers can
    /// iterate without checking; adding to that list does not change the array.
    /// </summary>
    public List<XML_Array_Word> this[int index]
    {
        get
        {
            List<XML_Array_Word> res;
            if (Variables_Dictionary_Num.TryGetValue(index, out res))
                return res;
            else
                return new List<XML_Array_Word>();
        }
    }

    public override string ToString()
    {
        return Number.ToString();
    }
}
