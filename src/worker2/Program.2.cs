/*
 * Starts the decoder either in batch mode from the command line or as a window. With at least
 * seven user arguments it fills a DecodedTMI and the static Settings from them and runs Work once.
 * With no user arguments it checks a published version string, may hand off to an updater and
 * exit, and otherwise opens MainForm. Any other count only shows an error message.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace worker2
{
    sealed class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // GetCommandLineArgs puts the program path at index 0, so args.Length is the number of
            // user arguments plus one, and the checks below rely on this.
            string[] args = System.Environment.GetCommandLineArgs();
            Console.WriteLine("worker2");
            Console.WriteLine("Пример - отдел 7 - Иванов И.И.");
            Console.WriteLine(Settings.AppVersion);
            DecodedTMI tmi = new DecodedTMI();
            String verUrl = "http://updates.example/program/worker2/lastversion";
            // Arguments are positional: KDR file, template, output file, protocol, time mode,
            // equal-repeat mode and value-repeat mode, then an optional temp directory, file
            // buffer count and memory limit. Convert.ToInt32 throws on a non-numeric value.
            if (args.Length >= 8)
            {
                //Звершение - кдр, выход - файл, тип протокола - число
                String kdrPath="",shablonPath="",outPath="",prot="",timeMode="",equal="",value="";
                kdrPath = args[1];
                shablonPath = args[2];
                outPath = args[3];
                prot = args[4];
                timeMode = args[5];
                equal = args[6];
                value = args[7];
                tmi.KDRFilename = kdrPath;
                Settings.PROT_MODE = Convert.ToInt32(prot);
                // Protocols 6, 7 and 8 run without a template, so in that case the second argument
                // is never opened.
                if ((Settings.PROT_MODE<6) || (Settings.PROT_MODE>8))	
                {
				    tmi.OpenShablon(shablonPath, SHABLON_MODE.INI);
			    }
                tmi.OutTXTFileName = outPath;

                Settings.TIME_MODE = Convert.ToInt32(timeMode);
                Settings.EQUAL_REPEAT_MODE = Convert.ToInt32(equal);
                Settings.VALUE_REPEAT_MODE = Convert.ToInt32(value);
                Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE = true;
                // Each optional setting needs every earlier position filled: the memory limit
                // applies only when a temp directory and a buffer count are given too.
                if (args.Length >= 9)
                {
                    Settings.TEMP_DIR = args[8];
                }
                if (args.Length >= 10)
                {
                    Settings.NUM_OF_FILE_BUF = Convert.ToInt32(args[9]);
                }
                if (args.Length >= 11)
                {
                    Settings.ALLOWED_MEMORY_SIZE = Convert.ToInt32(args[10]);
                }
                tmi.Work();
            }
            else if (args.Length == 1)
            {
               
                    try
                    {
                        HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(verUrl);
                        // A null proxy sends the request directly and ignores any system proxy
                        // setting.
                        Request.Proxy = null;
                        HttpWebResponse resp = (HttpWebResponse)Request.GetResponse();
                        System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
                        string www = sr.ReadToEnd();
                        resp.Close();
                        sr.Close();
                        // An update is offered only when both strings are non-empty and differ
                        // exactly. Any difference counts, not only a newer published version.
                        if ((www.Length > 0) && (Settings.AppVersion.Length > 0) && (!www.Equals(Settings.AppVersion)))
                        {
                            var result = System.Windows.Forms.MessageBox.Show("Версия программы отличается от актуальной.\nОбновить?", "Запрос", System.Windows.Forms.MessageBoxButtons.YesNo,
                             System.Windows.Forms.MessageBoxIcon.Asterisk);
                            if (result == System.Windows.Forms.DialogResult.Yes)
                            {

                                string updapp = "\"" + AppDomain.CurrentDomain.BaseDirectory + "Updater.exe\"";
                                ProcessStartInfo i = new ProcessStartInfo(updapp);
                                Process.Start(i);
                                // Returning here ends the program without showing the window,
                                // leaving the work to the started process.
                                return;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed check, such as having no network, is only printed, and the
                        // window still opens.
                        Console.WriteLine(e.Message);
                    }
                

                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // Under Mono an exception out of a click handler ends the program; the message of a
                // refused setting is shown instead and the window stays.
                System.Windows.Forms.Application.ThreadException += (sender, e) => System.Windows.Forms.MessageBox.Show(e.Exception.Message, "worker2");
                System.Windows.Forms.Application.Run(new MainForm());
            }
            else
            {
                string ss = "Неверно заданы параметры запуска.\n";
                ss += "Смотрите файл справки или запускайте программу в оконном режиме\n";
                System.Windows.Forms.MessageBox.Show(ss, "worker2");
            }

        }
    }
}
