/*
 * Main window of a converter. Each of four start buttons asks in turn for a source file, two
 * template files and an output .tt path. It then runs one converter class on a BackgroundWorker,
 * using the options ticked in the settings group. While a job runs, the settings and button groups
 * are disabled and a marquee bar is shown; the completion handler restores them and reports the
 * outcome. Log lines from any thread reach Add_to_log, which posts them to the UI thread, where
 * Write_to_log appends them and, if asked, scrolls to the newest. The four handlers differ only in
 * the source file filter and the converter class.
 */
using System;
using System.Windows.Forms;

namespace worker2
{
    public class BPLA_Form_Main : Form
    {
        /// <summary>
        /// Disposed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Button b_start;
        private CheckBox f_write_subpar;
        /// <summary>
        /// Marquee-style bar, hidden until a job starts and hidden again when it completes; it
        /// shows activity, not a percentage, since the worker reports no progress.
        /// </summary>
        private ProgressBar f_progress;
        private CheckBox f_write_csv;
        private CheckBox f_write_arrays;
        /// <summary>
        /// Holds the four option checkboxes, so disabling this one group locks every option while a
        /// job runs.
        /// </summary>
        private GroupBox f_settings;
        private CheckBox f_check_time_overflows;
        private Button b_start_appk;
        private Button b_start_ikrl;
        private Button b_start_reg;
        private Label label1;
        private CheckBox b_auto_move_log;
        /// <summary>
        /// Log pane; lines are only added here on the UI thread, through Write_to_log.
        /// </summary>
        private ListBox f_log;
        /// <summary>
        /// Holds the four start buttons; disabling it stops a second job from being started until
        /// the running one completes.
        /// </summary>
        private GroupBox groupBox1;

        /// <summary>
        /// Mirror of the auto-scroll checkbox, starting true; it is read in Write_to_log on the UI
        /// thread and written by the checkbox handler, also on the UI thread.
        /// </summary>
        private bool _auto_move_log = true;

        /// <summary>
        /// Builds the controls, puts the assembly version into the window title, hooks this form
        /// into Log and syncs the auto-scroll checkbox with its field.
        /// </summary>
        public BPLA_Form_Main()
        {
            InitializeComponent();
            Text = string.Format("Обработчик ТМИ БПЛА | Версия {0} | ОКБ Образец - отдел 501 - Петров П.П.",
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            // Passes Add_to_log to Log as a writer, so the pane can receive lines written through
            // Log, including those from the worker threads started below.
            Log.Add_Writer(Add_to_log);
            // The designer leaves this checkbox unticked, so it is set here from the field before
            // the handler is attached; afterwards the handler keeps the field equal to the box.
            b_auto_move_log.Checked = _auto_move_log;
            b_auto_move_log.CheckedChanged += (sndr, eargs) => { _auto_move_log = b_auto_move_log.Checked; };
        }

        /// <summary>
        /// Signature used to wrap Write_to_log for BeginInvoke.
        /// </summary>
        private delegate void LogDelegate(string s);

        /// <summary>
        /// May be called from a worker thread; it does not touch the list box itself, but queues
        /// Write_to_log on the form's UI thread and returns at once.
        /// </summary>
        private void Add_to_log(string s)
        {
            // BeginInvoke cannot post to a form that is being or has been disposed, so lines
            // arriving after the window closes are dropped.
            if (Disposing || IsDisposed) { return; }
            BeginInvoke(new LogDelegate(Write_to_log), new object[] { s });
        }

        /// <summary>
        /// Runs on the UI thread. Selecting the last index scrolls the list to it: with 10 lines,
        /// index 9 is selected after the tenth is added.
        /// </summary>
        private void Write_to_log(string s)
        {
            f_log.Items.Add(s);
            if (_auto_move_log)
            {
                f_log.SelectedIndex = f_log.Items.Count - 1;
            }
        }

        /// <summary>
        /// Start of the MZBN job. Four dialogs are shown in a fixed order, then a worker is wired
        /// and started. Cancelling any dialog returns before the worker is created, so nothing is
        /// locked or run.
        /// </summary>
        private void b_start_Click(object sender, EventArgs e)
        {
            string src_file_name;
            string digit_filename;
            string sign_file_name;
            string tt_file_name;

            using (var fd = new OpenFileDialog { Filter = "tlm2|*.tlm2|Все файлы|*.*", Title = "Исходный файл" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                src_file_name = fd.FileName;
            }

            using (var fd = new OpenFileDialog { Filter = "tfd|*.tfd|Все файлы|*.*", Title = "Шаблон ЦТМИ" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                digit_filename = fd.FileName;
            }

            using (var fd = new OpenFileDialog { Filter = "erfd|*.erfd|Все файлы|*.*", Title = "Шаблон признаков ЦТМИ" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                sign_file_name = fd.FileName;
            }

            // The output name is offered from the source name without its extension: choosing
            // "run1.tlm2" proposes "run1".
            using (var fd = new SaveFileDialog { Filter = "tt|*.tt|Все файлы|*.*", FileName = System.IO.Path.GetFileNameWithoutExtension(src_file_name) })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                tt_file_name = fd.FileName;
            }

            // A new worker is made for each job, and its handlers close over this form's controls.
            var bw = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = false };

            // This runs on the UI thread after DoWork ends, successfully or not. So it can touch
            // controls, and it must re-enable both groups in either case or the form stays locked.
            bw.RunWorkerCompleted += (sndr, eargs) =>
            {
                f_progress.Visible = false;
                f_settings.Enabled = true;
                groupBox1.Enabled = true;

                // Error is the exception rethrown from DoWork; the failure details were already
                // written to the log there, so this branch only shows a box.
                if (eargs.Error == null)
                {
                    Log.Write("Обработка завершена");
                    MessageBox.Show("Обработка завершена", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                MessageBox.Show("Во время обработки возникла ошибка. Подробности в лог-файле", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };


            // Runs on a pool thread and must not touch controls; every input comes through the
            // argument object built on the UI thread below.
            bw.DoWork += (sndr, eargs) =>
            {
                try
                {
                    // The argument is an anonymous type, which has no name to cast to, so its
                    // members are read through dynamic and copied into typed locals.
                    dynamic par = eargs.Argument;
                    string src_file = par.src_file_name;
                    string digit_file = par.digit_filename;
                    string sign_file = par.sign_file_name;
                    string tt_file = par.tt_file_name;
                    bool write_subpar = par.write_subpar;
                    bool write_csv = par.write_csv;
                    bool write_arrays = par.write_arrays;
                    bool check_time_overflows = par.check_time_overflows;

                    Log.Write("Запуск обработки");
                    Log.Write(string.Format("Исходный файл: {0}", src_file));
                    Log.Write(string.Format("Шаблон с параметрами: {0}", digit_file));
                    Log.Write(string.Format("Шаблон с субпараметрами: {0}", sign_file));
                    Log.Write(string.Format("Выходной файл: {0}", tt_file));
                    Log.Write(string.Format("Запись субпараметров в tt-файл: {0} Запись csv-файла: {1} Запись файла с массивами: {2}",
                                                write_subpar, write_csv, write_arrays));

                    // The converter always overwrites its output files and runs in this one
                    // worker thread.
                    var gmzbn = new GROM_MZBN(src_file, digit_file, sign_file, tt_file);
                    gmzbn.Convert(write_subpar, write_csv, write_arrays, check_time_overflows);
                }
                catch (Exception ex)
                {
                    // The exception is logged here, on the worker thread, before being rethrown so
                    // that the completion handler sees it as Error.
                    Log.Write(string.Format("Ошибка при обработке: {0}", ex));
                    throw ex;
                }
            };

            // The settings group and the start buttons are locked while a job runs, so option
            // changes cannot affect the job and no second job starts before it finishes.
            f_progress.Visible = true;
            f_settings.Enabled = false;
            groupBox1.Enabled = false;

            // Option values are read from the checkboxes now, on the UI thread, so the job uses
            // the settings as they were at start.
            bw.RunWorkerAsync(new
            {
                src_file_name = src_file_name,
                digit_filename = digit_filename,
                sign_file_name = sign_file_name,
                tt_file_name = tt_file_name,
                write_subpar = f_write_subpar.Checked,
                write_csv = f_write_csv.Checked,
                write_arrays = f_write_arrays.Checked,
                check_time_overflows = f_check_time_overflows.Checked
            });
        }

        /// <summary>
        /// Same flow as the MZBN handler, but with a .reg source filter and the GROM_SPNM
        /// converter.
        /// </summary>
        private void b_start_reg_Click(object sender, EventArgs e)
        {
            string src_file_name;
            string digit_filename;
            string sign_file_name;
            string tt_file_name;

            using (var fd = new OpenFileDialog { Filter = "reg|*.reg|Все файлы|*.*", Title = "Исходный файл" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                src_file_name = fd.FileName;
            }

            using (var fd = new OpenFileDialog { Filter = "tfd|*.tfd|Все файлы|*.*", Title = "Шаблон ЦТМИ" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                digit_filename = fd.FileName;
            }

            using (var fd = new OpenFileDialog { Filter = "erfd|*.erfd|Все файлы|*.*", Title = "Шаблон признаков ЦТМИ" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                sign_file_name = fd.FileName;
            }

            using (var fd = new SaveFileDialog { Filter = "tt|*.tt|Все файлы|*.*", FileName = System.IO.Path.GetFileNameWithoutExtension(src_file_name) })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                tt_file_name = fd.FileName;
            }

            // A fresh worker per job, wired the same way as in the other handlers.
            var bw = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = false };

            // Restores the UI on the UI thread whatever the outcome, then reports success or
            // failure.
            bw.RunWorkerCompleted += (sndr, eargs) =>
            {
                f_progress.Visible = false;
                f_settings.Enabled = true;
                groupBox1.Enabled = true;

                if (eargs.Error == null)
                {
                    Log.Write("Обработка завершена");
                    MessageBox.Show("Обработка завершена", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                MessageBox.Show("Во время обработки возникла ошибка. Подробности в лог-файле", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };


            bw.DoWork += (sndr, eargs) =>
            {
                try
                {
                    // Anonymous argument read through dynamic, as in the other handlers.
                    dynamic par = eargs.Argument;
                    string src_file = par.src_file_name;
                    string digit_file = par.digit_filename;
                    string sign_file = par.sign_file_name;
                    string tt_file = par.tt_file_name;
                    bool write_subpar = par.write_subpar;
                    bool write_csv = par.write_csv;
                    bool write_arrays = par.write_arrays;
                    bool check_time_overflows = par.check_time_overflows;

                    Log.Write("Запуск обработки");
                    Log.Write(string.Format("Исходный файл: {0}", src_file));
                    Log.Write(string.Format("Шаблон с параметрами: {0}", digit_file));
                    Log.Write(string.Format("Шаблон с субпараметрами: {0}", sign_file));
                    Log.Write(string.Format("Выходной файл: {0}", tt_file));
                    Log.Write(string.Format("Запись субпараметров в tt-файл: {0} Запись csv-файла: {1} Запись файла с массивами: {2}",
                                                write_subpar, write_csv, write_arrays));

                    var gspnm = new GROM_SPNM(src_file, digit_file, sign_file, tt_file);
                    gspnm.Convert(write_subpar, write_csv, write_arrays, check_time_overflows);
                }
                catch (Exception ex)
                {
                    // Logged before rethrow, so the completion handler sees the error in Error.
                    Log.Write(string.Format("Ошибка при обработке: {0}", ex));
                    throw ex;
                }
            };

            f_progress.Visible = true;
            f_settings.Enabled = false;
            groupBox1.Enabled = false;

            // Checkbox values are captured on the UI thread at start.
            bw.RunWorkerAsync(new
            {
                src_file_name = src_file_name,
                digit_filename = digit_filename,
                sign_file_name = sign_file_name,
                tt_file_name = tt_file_name,
                write_subpar = f_write_subpar.Checked,
                write_csv = f_write_csv.Checked,
                write_arrays = f_write_arrays.Checked,
                check_time_overflows = f_check_time_overflows.Checked
            });
        }

        /// <summary>
        /// Same flow as the MZBN handler, but with a .txt source filter and the GROM_IKRL
        /// converter.
        /// </summary>
        private void b_start_ikrl_Click(object sender, EventArgs e)
        {
            string src_file_name;
            string digit_filename;
            string sign_file_name;
            string tt_file_name;

            using (var fd = new OpenFileDialog { Filter = "txt|*.txt|Все файлы|*.*", Title = "Исходный файл" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                src_file_name = fd.FileName;
            }

            using (var fd = new OpenFileDialog { Filter = "tfd|*.tfd|Все файлы|*.*", Title = "Шаблон ЦТМИ" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                digit_filename = fd.FileName;
            }

            using (var fd = new OpenFileDialog { Filter = "erfd|*.erfd|Все файлы|*.*", Title = "Шаблон признаков ЦТМИ" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                sign_file_name = fd.FileName;
            }

            using (var fd = new SaveFileDialog { Filter = "tt|*.tt|Все файлы|*.*", FileName = System.IO.Path.GetFileNameWithoutExtension(src_file_name) })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                tt_file_name = fd.FileName;
            }

            // A fresh worker per job.
            var bw = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = false };

            // Re-enables both groups and hides the bar in both outcomes, on the UI thread.
            bw.RunWorkerCompleted += (sndr, eargs) =>
            {
                f_progress.Visible = false;
                f_settings.Enabled = true;
                groupBox1.Enabled = true;

                if (eargs.Error == null)
                {
                    Log.Write("Обработка завершена");
                    MessageBox.Show("Обработка завершена", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                MessageBox.Show("Во время обработки возникла ошибка. Подробности в лог-файле", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };


            bw.DoWork += (sndr, eargs) =>
            {
                try
                {
                    // Anonymous argument read through dynamic.
                    dynamic par = eargs.Argument;
                    string src_file = par.src_file_name;
                    string digit_file = par.digit_filename;
                    string sign_file = par.sign_file_name;
                    string tt_file = par.tt_file_name;
                    bool write_subpar = par.write_subpar;
                    bool write_csv = par.write_csv;
                    bool write_arrays = par.write_arrays;
                    bool check_time_overflows = par.check_time_overflows;

                    Log.Write("Запуск обработки");
                    Log.Write(string.Format("Исходный файл: {0}", src_file));
                    Log.Write(string.Format("Шаблон с параметрами: {0}", digit_file));
                    Log.Write(string.Format("Шаблон с субпараметрами: {0}", sign_file));
                    Log.Write(string.Format("Выходной файл: {0}", tt_file));
                    Log.Write(string.Format("Запись субпараметров в tt-файл: {0} Запись csv-файла: {1} Запись файла с массивами: {2}",
                                                write_subpar, write_csv, write_arrays));

                    // Called the same way as the converters of the other buttons.
                    var gikrl = new GROM_IKRL(src_file, digit_file, sign_file, tt_file);
                    gikrl.Convert(write_subpar, write_csv, write_arrays, check_time_overflows);
                }
                catch (Exception ex)
                {
                    // Logged on the worker thread, then rethrown for the completion handler.
                    Log.Write(string.Format("Ошибка при обработке: {0}", ex));
                    throw ex;
                }
            };

            f_progress.Visible = true;
            f_settings.Enabled = false;
            groupBox1.Enabled = false;

            // Options captured from the checkboxes when the job starts.
            bw.RunWorkerAsync(new
            {
                src_file_name = src_file_name,
                digit_filename = digit_filename,
                sign_file_name = sign_file_name,
                tt_file_name = tt_file_name,
                write_subpar = f_write_subpar.Checked,
                write_csv = f_write_csv.Checked,
                write_arrays = f_write_arrays.Checked,
                check_time_overflows = f_check_time_overflows.Checked
            });
        }

        /// <summary>
        /// Same flow as the MZBN handler, but with a .reg source filter and the GROM_APPK
        /// converter.
        /// </summary>
        private void b_start_appk_Click(object sender, EventArgs e)
        {
            string src_file_name;
            string digit_filename;
            string sign_file_name;
            string tt_file_name;

            using (var fd = new OpenFileDialog { Filter = "reg|*.reg|Все файлы|*.*", Title = "Исходный файл" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                src_file_name = fd.FileName;
            }

            using (var fd = new OpenFileDialog { Filter = "tfd|*.tfd|Все файлы|*.*", Title = "Шаблон ЦТМИ" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                digit_filename = fd.FileName;
            }

            using (var fd = new OpenFileDialog { Filter = "erfd|*.erfd|Все файлы|*.*", Title = "Шаблон признаков ЦТМИ" })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                sign_file_name = fd.FileName;
            }

            using (var fd = new SaveFileDialog { Filter = "tt|*.tt|Все файлы|*.*", FileName = System.IO.Path.GetFileNameWithoutExtension(src_file_name) })
            {
                if (fd.ShowDialog() != DialogResult.OK) { return; }
                tt_file_name = fd.FileName;
            }

            // A fresh worker per job.
            var bw = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = false };

            // Runs on the UI thread after the job, restoring the controls before any message box.
            bw.RunWorkerCompleted += (sndr, eargs) =>
            {
                f_progress.Visible = false;
                f_settings.Enabled = true;
                groupBox1.Enabled = true;

                if (eargs.Error == null)
                {
                    Log.Write("Обработка завершена");
                    MessageBox.Show("Обработка завершена", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                MessageBox.Show("Во время обработки возникла ошибка. Подробности в лог-файле", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };


            bw.DoWork += (sndr, eargs) =>
            {
                try
                {
                    // Anonymous argument read through dynamic.
                    dynamic par = eargs.Argument;
                    string src_file = par.src_file_name;
                    string digit_file = par.digit_filename;
                    string sign_file = par.sign_file_name;
                    string tt_file = par.tt_file_name;
                    bool write_subpar = par.write_subpar;
                    bool write_csv = par.write_csv;
                    bool write_arrays = par.write_arrays;
                    bool check_time_overflows = par.check_time_overflows;

                    Log.Write("Запуск обработки");
                    Log.Write(string.Format("Исходный файл: {0}", src_file));
                    Log.Write(string.Format("Шаблон с параметрами: {0}", digit_file));
                    Log.Write(string.Format("Шаблон с субпараметрами: {0}", sign_file));
                    Log.Write(string.Format("Выходной файл: {0}", tt_file));
                    Log.Write(string.Format("Запись субпараметров в tt-файл: {0} Запись csv-файла: {1} Запись файла с массивами: {2}",
                                                write_subpar, write_csv, write_arrays));

                    var gappk = new GROM_APPK(src_file, digit_file, sign_file, tt_file);
                    gappk.Convert(write_subpar, write_csv, write_arrays, check_time_overflows);
                }
                catch (Exception ex)
                {
                    // Logged, then rethrown so the completion handler takes its error branch.
                    Log.Write(string.Format("Ошибка при обработке: {0}", ex));
                    throw ex;
                }
            };

            f_progress.Visible = true;
            f_settings.Enabled = false;
            groupBox1.Enabled = false;

            // Options captured from the checkboxes when the job starts.
            bw.RunWorkerAsync(new
            {
                src_file_name = src_file_name,
                digit_filename = digit_filename,
                sign_file_name = sign_file_name,
                tt_file_name = tt_file_name,
                write_subpar = f_write_subpar.Checked,
                write_csv = f_write_csv.Checked,
                write_arrays = f_write_arrays.Checked,
                check_time_overflows = f_check_time_overflows.Checked
            });
        }

        /// <summary>
        /// Releases the components container only on an explicit dispose, then lets the base form
        /// release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out all controls. The four start buttons go into groupBox1 and the four
        /// option boxes into f_settings, which is why the handlers lock just those two groups. The
        /// subparameter and time-overflow boxes start ticked; the csv and arrays boxes start
        /// unticked. The progress bar starts hidden in marquee style.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BPLA_Form_Main));
            this.b_start = new System.Windows.Forms.Button();
            this.f_write_subpar = new System.Windows.Forms.CheckBox();
            this.f_progress = new System.Windows.Forms.ProgressBar();
            this.f_write_csv = new System.Windows.Forms.CheckBox();
            this.f_write_arrays = new System.Windows.Forms.CheckBox();
            this.f_settings = new System.Windows.Forms.GroupBox();
            this.f_check_time_overflows = new System.Windows.Forms.CheckBox();
            this.b_start_appk = new System.Windows.Forms.Button();
            this.b_start_ikrl = new System.Windows.Forms.Button();
            this.b_start_reg = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.b_auto_move_log = new System.Windows.Forms.CheckBox();
            this.f_log = new System.Windows.Forms.ListBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.f_settings.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // b_start
            // 
            this.b_start.AutoSize = true;
            this.b_start.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.b_start.Location = new System.Drawing.Point(7, 22);
            this.b_start.Margin = new System.Windows.Forms.Padding(4);
            this.b_start.Name = "b_start";
            this.b_start.Size = new System.Drawing.Size(190, 27);
            this.b_start.TabIndex = 15;
            this.b_start.Text = "Обработать МЗБН (*.tlm2)";
            this.b_start.UseVisualStyleBackColor = true;
            this.b_start.Click += new System.EventHandler(this.b_start_Click);
            // 
            // f_write_subpar
            // 
            this.f_write_subpar.AutoSize = true;
            this.f_write_subpar.Checked = true;
            this.f_write_subpar.CheckState = System.Windows.Forms.CheckState.Checked;
            this.f_write_subpar.Location = new System.Drawing.Point(8, 23);
            this.f_write_subpar.Margin = new System.Windows.Forms.Padding(4);
            this.f_write_subpar.Name = "f_write_subpar";
            this.f_write_subpar.Size = new System.Drawing.Size(180, 21);
            this.f_write_subpar.TabIndex = 3;
            this.f_write_subpar.Text = "выводить признаки в tt";
            this.f_write_subpar.UseVisualStyleBackColor = true;
            // 
            // f_progress
            // 
            this.f_progress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.f_progress.Location = new System.Drawing.Point(127, 433);
            this.f_progress.Margin = new System.Windows.Forms.Padding(4);
            this.f_progress.Name = "f_progress";
            this.f_progress.Size = new System.Drawing.Size(253, 28);
            this.f_progress.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.f_progress.TabIndex = 16;
            this.f_progress.Visible = false;
            // 
            // f_write_csv
            // 
            this.f_write_csv.AutoSize = true;
            this.f_write_csv.Location = new System.Drawing.Point(208, 23);
            this.f_write_csv.Margin = new System.Windows.Forms.Padding(4);
            this.f_write_csv.Name = "f_write_csv";
            this.f_write_csv.Size = new System.Drawing.Size(164, 21);
            this.f_write_csv.TabIndex = 6;
            this.f_write_csv.Text = "csv с расшифровкой";
            this.f_write_csv.UseVisualStyleBackColor = true;
            // 
            // f_write_arrays
            // 
            this.f_write_arrays.AutoSize = true;
            this.f_write_arrays.Location = new System.Drawing.Point(391, 23);
            this.f_write_arrays.Margin = new System.Windows.Forms.Padding(4);
            this.f_write_arrays.Name = "f_write_arrays";
            this.f_write_arrays.Size = new System.Drawing.Size(129, 21);
            this.f_write_arrays.TabIndex = 5;
            this.f_write_arrays.Text = "txt с массивами";
            this.f_write_arrays.UseVisualStyleBackColor = true;
            // 
            // f_settings
            // 
            this.f_settings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.f_settings.Controls.Add(this.f_check_time_overflows);
            this.f_settings.Controls.Add(this.f_write_subpar);
            this.f_settings.Controls.Add(this.f_write_csv);
            this.f_settings.Controls.Add(this.f_write_arrays);
            this.f_settings.Location = new System.Drawing.Point(12, 75);
            this.f_settings.Margin = new System.Windows.Forms.Padding(4);
            this.f_settings.Name = "f_settings";
            this.f_settings.Padding = new System.Windows.Forms.Padding(4);
            this.f_settings.Size = new System.Drawing.Size(875, 59);
            this.f_settings.TabIndex = 18;
            this.f_settings.TabStop = false;
            this.f_settings.Text = "Настройки";
            // 
            // f_check_time_overflows
            // 
            this.f_check_time_overflows.AutoSize = true;
            this.f_check_time_overflows.Checked = true;
            this.f_check_time_overflows.CheckState = System.Windows.Forms.CheckState.Checked;
            this.f_check_time_overflows.Location = new System.Drawing.Point(527, 23);
            this.f_check_time_overflows.Name = "f_check_time_overflows";
            this.f_check_time_overflows.Size = new System.Drawing.Size(339, 21);
            this.f_check_time_overflows.TabIndex = 8;
            this.f_check_time_overflows.Text = "Следить за переполнением мл. части времени";
            this.f_check_time_overflows.UseVisualStyleBackColor = true;
            // 
            // b_start_appk
            // 
            this.b_start_appk.AutoSize = true;
            this.b_start_appk.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.b_start_appk.Location = new System.Drawing.Point(584, 22);
            this.b_start_appk.Margin = new System.Windows.Forms.Padding(4);
            this.b_start_appk.Name = "b_start_appk";
            this.b_start_appk.Size = new System.Drawing.Size(184, 27);
            this.b_start_appk.TabIndex = 23;
            this.b_start_appk.Text = "Обработать АППК (*.reg)";
            this.b_start_appk.UseVisualStyleBackColor = true;
            this.b_start_appk.Click += new System.EventHandler(this.b_start_appk_Click);
            // 
            // b_start_ikrl
            // 
            this.b_start_ikrl.AutoSize = true;
            this.b_start_ikrl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.b_start_ikrl.Location = new System.Drawing.Point(399, 22);
            this.b_start_ikrl.Margin = new System.Windows.Forms.Padding(4);
            this.b_start_ikrl.Name = "b_start_ikrl";
            this.b_start_ikrl.Size = new System.Drawing.Size(177, 27);
            this.b_start_ikrl.TabIndex = 22;
            this.b_start_ikrl.Text = "Обработать ИКРЛ (*.txt)";
            this.b_start_ikrl.UseVisualStyleBackColor = true;
            this.b_start_ikrl.Click += new System.EventHandler(this.b_start_ikrl_Click);
            // 
            // b_start_reg
            // 
            this.b_start_reg.AutoSize = true;
            this.b_start_reg.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.b_start_reg.Location = new System.Drawing.Point(205, 22);
            this.b_start_reg.Margin = new System.Windows.Forms.Padding(4);
            this.b_start_reg.Name = "b_start_reg";
            this.b_start_reg.Size = new System.Drawing.Size(186, 27);
            this.b_start_reg.TabIndex = 21;
            this.b_start_reg.Text = "Обработать СПНМ (*.reg)";
            this.b_start_reg.UseVisualStyleBackColor = true;
            this.b_start_reg.Click += new System.EventHandler(this.b_start_reg_Click);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(388, 439);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(496, 17);
            this.label1.TabIndex = 20;
            this.label1.Text = "Массивы МЗБН собираются по структуре из файла arrays_addresses.json";
            // 
            // b_auto_move_log
            // 
            this.b_auto_move_log.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.b_auto_move_log.AutoSize = true;
            this.b_auto_move_log.Location = new System.Drawing.Point(12, 437);
            this.b_auto_move_log.Margin = new System.Windows.Forms.Padding(4);
            this.b_auto_move_log.Name = "b_auto_move_log";
            this.b_auto_move_log.Size = new System.Drawing.Size(107, 21);
            this.b_auto_move_log.TabIndex = 19;
            this.b_auto_move_log.Text = "Двигать лог";
            this.b_auto_move_log.UseVisualStyleBackColor = true;
            // 
            // f_log
            // 
            this.f_log.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.f_log.FormattingEnabled = true;
            this.f_log.ItemHeight = 16;
            this.f_log.Location = new System.Drawing.Point(12, 144);
            this.f_log.Margin = new System.Windows.Forms.Padding(4);
            this.f_log.Name = "f_log";
            this.f_log.ScrollAlwaysVisible = true;
            this.f_log.Size = new System.Drawing.Size(873, 276);
            this.f_log.TabIndex = 17;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.b_start);
            this.groupBox1.Controls.Add(this.b_start_reg);
            this.groupBox1.Controls.Add(this.b_start_ikrl);
            this.groupBox1.Controls.Add(this.b_start_appk);
            this.groupBox1.Location = new System.Drawing.Point(12, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(875, 64);
            this.groupBox1.TabIndex = 24;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Гром-Д";
            // 
            // BPLA_Form_Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(899, 498);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.f_progress);
            this.Controls.Add(this.f_settings);
            this.Controls.Add(this.f_log);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.b_auto_move_log);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "BPLA_Form_Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.f_settings.ResumeLayout(false);
            this.f_settings.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
