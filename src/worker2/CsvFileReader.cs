using System.Collections.Generic;
using System.IO;
using System.Text;

namespace worker2
{
    /// <summary>
    /// Строка CSV-шаблона: поля по порядку и исходный текст строки
    /// </summary>
    public class CsvRow : List<string>
    {
        public string LineText;
    }

    /// <summary>
    /// Читает CSV-шаблон (cp1251, поля через ';'). Поле в кавычках может содержать ';',
    /// двойная кавычка внутри него - одна кавычка.
    /// </summary>
    public class CsvFileReader : StreamReader
    {
        public CsvFileReader(string filename)
            : base(filename, Encoding.GetEncoding(1251))
        {
        }

        /// <summary>
        /// Читает следующую строку в row; false в конце файла
        /// </summary>
        public bool ReadRow(CsvRow row)
        {
            row.LineText = ReadLine();
            if (row.LineText == null)
                return false;

            row.Clear();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < row.LineText.Length; i++)
            {
                char c = row.LineText[i];
                if (c == '"' && quoted && i + 1 < row.LineText.Length && row.LineText[i + 1] == '"')
                {
                    field.Append(c);
                    i++;
                }
                else if (c == '"')
                    quoted = !quoted;
                else if (c == ';' && !quoted)
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else
                    field.Append(c);
            }
            row.Add(field.ToString());
            return true;
        }
    }
}
