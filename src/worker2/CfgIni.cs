using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Collections.Generic;


namespace worker2
{
    //секция загруженного файла конфигурации
    public class INISection
    {
        //название секции
        public string INISectionName;
        //параметры секции
        public List<string> INIParametr;
        //значения параметров
        public List<string> INIValue;

        //конструктор
        public INISection()
        {
            // INIParametr and INIValue are parallel lists: the value of INIParametr[i] is always
            // INIValue[i].
            INIParametr=new List<string> ();
            INIValue = new List<string>(); 
        }
        //получить значение параметра из секции по его имени
        //параметр parametr_name - имя параметра
        //параметр default_value -  значение по умолчанию, которое вернётся в случае, если параметра с заданным названием не найдено
        public string GetParametrValue(string parametr_name, string default_value)
        {
            // Names are matched ignoring case with the invariant culture. With duplicate names,
            // the first one in file order wins.
            for (int cnt = 0; cnt < INIParametr.Count; cnt++)
            { if (INIParametr[cnt].Equals(parametr_name, StringComparison.InvariantCultureIgnoreCase)) return INIValue[cnt]; }
            //если параметр не найден, вернуть значение по умолчанию
            return default_value;
        }
        //получить текстовое представление секции файла конфигурации
        public override string ToString()
        {
            StringBuilder sb=new StringBuilder ();
            sb.Append(INISectionName + "\n");
            for (int cnt = 0; cnt < INIParametr.Count; cnt++) { sb.Append( INIParametr[cnt] + " = " + INIValue[cnt] + "\n"); }
            return sb.ToString();
        }
    }


    //основной класс обработки и загрузки конфигурационного файла
    public class CfgIni
    {
        private string file;

        /// <summary>
        /// Stays null when the file does not exist, and is set to null again by Close.
        /// </summary>
        public INISection[] sections;

        //конструктор
        //параметр FileName - имя конфигурационного файла
        public CfgIni(string FileName)
        {
            file = FileName;
            ParseIniFile();
        }

        //закрытие файла конфигурации
        public void Close()
        {
            sections = null;
        }

        //парсинг (разбор) конфигурационного файла
        public void ParseIniFile()
        {
            int iChPos;
            string strStr = "";
            INISection curSection = null;

            //если нет файла конфигурации, работать не с чем
            if (!(new FileInfo(file).Exists)) return;
            //прочитать файл конфигурации
            List<INISection> lSections = new List<INISection>();
            try
            {
                using (FileStream fssIni = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The file is read as Windows-1251 text.
                    using (StreamReader srrIni = new StreamReader(fssIni, Encoding.GetEncoding(1251)))
                    {
                        strStr = srrIni.ReadLine(); ;
                        while (strStr != null)
                        {
                            strStr = strStr.Trim();
                            if (strStr != "")
                            {
                                //если новая секция - сохранить текущую в список, создать следующую
                                if (strStr.Substring(0, 1) == "[")
                                {
                                    // A section is stored only when the next header begins or the
                                    // file ends.
                                    if (curSection != null) lSections.Add(curSection);
                                    //Создать новый объект
                                    iChPos = strStr.IndexOf("]");
                                    if (iChPos < 0) iChPos = strStr.Length;
                                    // The name is the text between '[' and the first ']', or the
                                    // end of the line: "[Main]" gives "Main".
                                    strStr = strStr.Substring(1, iChPos - 1);
                                    curSection = new INISection();
                                    curSection.INISectionName = strStr;
                                    strStr = srrIni.ReadLine();
                                }
                                else
                                {
                                    if (strStr.Substring(0, 1) != ";" && strStr.IndexOf("=") >= 0 && curSection != null)
                                    {
                                        // Lines starting with ';' are comments; lines with no '='
                                        // and lines before the first section are passed over.
                                        // Other lines split at the first '=', so "a = b=c" gives
                                        // name "a" and value "b=c".
                                        iChPos = strStr.IndexOf("=");
                                        string strn = strStr.Substring(0, iChPos);
                                        strn = strn.Trim();
                                        curSection.INIParametr.Add(strn);
                                        // The value length is the line length minus the name part
                                        // and the '=' sign, so the value runs to the end of the
                                        // line.
                                        string strz = strStr.Substring(iChPos + 1, strStr.Length - strStr.Substring(0, iChPos).Length - 1);
                                        strz = strz.Trim();
                                        curSection.INIValue.Add(strz);
                                    }
                                    strStr = srrIni.ReadLine();
                                    if (strStr == null && curSection != null)
                                    {
                                        // Stores the last section when the file ends right after a
                                        // key line.
                                        lSections.Add(curSection);
                                    }
                                }
                            }
                            else strStr = srrIni.ReadLine();
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops reading. The error is shown in a message box, and the
                // sections read so far are kept.
                Console.WriteLine(ex.Message);
                MessageBox.Show("Ошибка при открытии файла: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                //на случай, если нет заключительного переноса строки
                if (curSection != null && !lSections.Contains(curSection)) lSections.Add(curSection);
            }
            sections = lSections.ToArray();
        }
    }
}
