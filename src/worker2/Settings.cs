using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;

namespace worker2
{
    public static class Settings
    {
        //TYPES
        public const string AppName = "worker2";
        public const string Developer = "Пример Бюро - отдел 100 - Петров П.П.";

        public static int PROT_MODE = 1;
        public static int TIME_MODE = 1;
        public static int EQUAL_REPEAT_MODE = 2;
        public static int VALUE_REPEAT_MODE = 2;
        /// <summary>
        /// The default temporary folder is the application's base directory.
        /// </summary>
        public static string TEMP_DIR = AppDomain.CurrentDomain.BaseDirectory;
        public static int NUM_OF_FILE_BUF = 0;
        /// <summary>
        /// The value is in kilobytes: 10240 means 10 MB.
        /// </summary>
        public static int ALLOWED_MEMORY_SIZE = 10240;  // это число в килобайтах
        public static int DEFAULT_NUM_OF_FILE_BUF = 200;// если требования не позволяют задействовать больше памяти, это число будет указывать количество рекордов
        public static bool SAVE_PROTOCOL_TO_PARAMETER_FILE = false;
        public static int REPORT_PARAM_NAME_ALIGN = 3;
        public static bool DISABLE_COMMENTARY = false;
        public static bool DISABLE_HEADER_ALL_PARAMS = false;
        public static bool DISABLE_HEADER_FOUNDED_PARAMS = false;

        /// <summary>
        /// Версия приложения в виде строки (2020.08.20)
        /// </summary>
        public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// MD5 of the running assembly's file, as 32 uppercase hex characters. It is recomputed by
        /// reading the whole file on every access.
        /// </summary>
        public static string FILEHASH
        {
            get
            {
                MD5CryptoServiceProvider cs = new MD5CryptoServiceProvider();
                FileStream str = new FileStream(Settings.FILELOCATION, FileMode.Open, FileAccess.Read);
                cs.ComputeHash(str);
                str.Close();

                StringBuilder sb = new StringBuilder();
                // "X2" gives two hex digits per byte, so a byte of 10 becomes "0A".
                for (int i = 0; i < cs.Hash.Length; i++) sb.Append(cs.Hash[i].ToString("X2"));

                return sb.ToString();
            }
        }

        public static string FILELOCATION
        {
            // The path of the assembly that contains Settings.
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        //INTERFACE MODE SETTINGS


        public static int StatDeltaTime = 600;

        /// <summary>
        /// Разделитель колонок при сохранении в таблицу
        /// </summary>
        public static string TableColumnDelimeter = ";";
    }


}
