// Способ отображения значения
public enum Show_enum
{
    /// <summary>
    /// Each enum uses -1 for unknown, so zero is always a real value.
    /// </summary>
    Неизвестный = -1,
    Двоичный = 0,
    Десятичный = 1,
    Шестнадцатеричный = 2,
    Восьмеричный = 3,
}

// Размер значения в битах
public enum Size_enum
{
    Неизвестный = -1,
    _8бит = 8,
    _16бит = 16,
    _32бита = 32,
    _64бита = 64,
}

// Вид значения
public enum Type_enum
{
    Неизвестный = -1,
    Беззнаковый = 0,
    Знаковый = 1,
    Float = 2,
}
