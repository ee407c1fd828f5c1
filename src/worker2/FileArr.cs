using System;
using System.IO;
using System.Collections.Generic;

namespace worker2
{
    public class FileArr : List<MyFile>
    {
    }

    /// <summary>
    /// One FileStream is shared by the writer and the reader, so both use and move the same
    /// position.
    /// </summary>
    public class MyFile
    {
        public FileStream fs;
        public BinaryWriter bw;
        public BinaryReader br;

        public MyFile(string FileName, FileMode mode)
        {
            fs = new FileStream(FileName, mode);
            bw = new BinaryWriter(fs, System.Text.Encoding.GetEncoding(1251));
            br = new BinaryReader(fs, System.Text.Encoding.GetEncoding(1251));
        }
        /// <summary>
        /// Закрывает и удаляет файл
        /// </summary>
        public void Close_and_Delete()
        {
            // The path is taken before closing, because the deletion needs it.
            string name = fs.Name;
            fs.Close();
            FileInfo file = new FileInfo(name);
            file.Delete();
        }

        /// <summary>
        /// Закрывает файл
        /// </summary>
        public void Close()
        {
            fs.Close();
        }

        /// <summary>
        /// Orders by SBLID, then Time, then Value, so each parameter's records are grouped and in
        /// time order.
        /// </summary>
        private static int SortByParam(MyRecord obj1, MyRecord obj2)
        {
            if (obj1.SBLID > obj2.SBLID) return 1;
            if (obj1.SBLID < obj2.SBLID) return -1;
            if (obj1.Time > obj2.Time) return 1;
            if (obj1.Time < obj2.Time) return -1;
            if (obj1.Value > obj2.Value) return 1;
            if (obj1.Value < obj2.Value) return -1;
            return 0;
        }

        /// <summary>
        /// Loads the whole file into memory. The file length must be a multiple of 24 bytes, or the
        /// last read throws EndOfStreamException. MF is passed by ref because it is replaced by a
        /// new MyFile. That file is opened with FileMode.Create and rewritten from position 0.
        /// </summary>
        public static void SortFileByParam(ref MyFile MF)
        {
            // создадим список рекордеров
            List<MyRecord> list = new List<MyRecord>();
            //перемещаем каретку
            MF.fs.Position = 0;
            //пока не конец файла
            while (MF.fs.Position < MF.fs.Length)
            {
                //добавляем новый рекордер
                list.Add(new MyRecord(ref MF.br));
            }
            //// сортируем список
            list.Sort(SortByParam);
            //сохраняем имя, закрываем и заново открываем файл
            string name = MF.fs.Name; MF.fs.Close(); MF = new MyFile(name, FileMode.Create);
            //записываем построчно отсортированные данные
            foreach (MyRecord item in list)
                MF.bw.Write(item.ToArr());
            //сбрасываем буфер, что бы убедиться, что данные записались
            MF.fs.Flush();
        }

        /// <summary>
        /// Sorts with MyRecord.CompareTo, by Time and then SBLID. Value is not compared, and
        /// List.Sort is not stable, so records differing only in Value may change order.
        /// </summary>
        public static void SortFile(ref MyFile MF)
        {
            // создадим список рекордеров
            List<MyRecord> list = new List<MyRecord>();
            //перемещаем каретку
            MF.fs.Position = 0;
            //пока не конец файла
            while (MF.fs.Position < MF.fs.Length)
            {
                //добавляем новый рекордер
                list.Add(new MyRecord(ref MF.br));
            }
            //// сортируем список
            list.Sort();
            //сохраняем имя, закрываем и заново открываем файл
            string name = MF.fs.Name; MF.fs.Close(); MF = new MyFile(name, FileMode.Create);
            //записываем построчно отсортированные данные
            foreach (MyRecord item in list)
                MF.bw.Write(item.ToArr());
            //сбрасываем буфер, что бы убедиться, что данные записались
            MF.fs.Flush();
        }
    }
}
