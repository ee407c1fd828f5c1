using System.Collections.Generic;

namespace worker2
{
    // Список системных служебных заголовоков параметров, призванный исключить повторные записи
    // Тупой, но надёжный способ
    public class MySortedSet : List<int>
    {
        /// <summary>
        /// Adds value only if it is not already present. The list keeps insertion order, and each
        /// add scans the whole list.
        /// </summary>
        public void MyAdd(int value)
        {
            foreach (int item in this)
                if (item == value) return;
            Add(value);
        }
    }
}
