/*
 * Shows the shared Settings values in a modal dialog and writes the user's choices back to them.
 * The constructor copies each integer code from Settings into a radio button or text box. The
 * Apply handler reads them back in a fixed order. Grouping the radio buttons in group boxes makes
 * each set mutually exclusive, so one button per box is checked after loading. The folder and
 * default-delimiter buttons edit fields in place, and the default-delimiter button also writes to
 * Settings immediately.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace worker2
{
    /// <summary>
    /// Modal form whose only state is its controls; Settings is read when the form is built and
    /// written on Apply.
    /// </summary>
    public class SettingsForm : System.Windows.Forms.Form
    {
        #region Form Variables

        private System.ComponentModel.IContainer components;
        private Label label1;
        private Label label2;
        private TextBox Num_of_buf;
        private TextBox Size_of_buf;
        private GroupBox Buf_param;
        private TextBox TempDir;
        private Button button2;
        private GroupBox groupBox1;
        private FolderBrowserDialog Dialog;
        private GroupBox mode;
        private RadioButton mode1;
        private GroupBox time;
        private RadioButton time2;
        private RadioButton time1;
        private GroupBox repeat;
        private RadioButton repeat2;
        private RadioButton mode4;
        private RadioButton mode3;
        private RadioButton mode2;
        private RadioButton mode5;
        private Button button1;
        private RadioButton repeat1;
        private GroupBox groupBox2;
        private RadioButton repeatval2;
        private RadioButton repeatval1;
        private RadioButton mode8;
        private RadioButton mode7;
        private RadioButton mode6;
        private GroupBox groupBox3;
        private TextBox fTableColumnDelimeter;
        private Button bTableColumnDelimeterDefault;
        private GroupBox groupBox4;
        private RadioButton align2;
        private RadioButton align3;
        private RadioButton align1;
        private RadioButton align4;
        #endregion

        /// <summary>
        /// Loads the controls after InitializeComponent has created them. A code outside a switch's
        /// known range checks a fallback button, so a later Apply writes that fallback value. For
        /// example, PROT_MODE 9 checks mode1 and is saved back as 1.
        /// </summary>
        public SettingsForm()
        {
            InitializeComponent();
            switch (Settings.PROT_MODE)
            {
                case 1: mode1.Checked = true; break;
                case 2: mode2.Checked = true; break;
                case 3: mode3.Checked = true; break;
                case 4: mode4.Checked = true; break;
                case 5: mode5.Checked = true; break;
                case 6: mode6.Checked = true; break;
                case 7: mode7.Checked = true; break;
                case 8: mode8.Checked = true; break;
                default: mode1.Checked = true; break;
            }
            switch (Settings.TIME_MODE)
            {
                case 1: time1.Checked = true; break;
                case 2: time2.Checked = true; break;
                default: time1.Checked = true; break;
            }
            switch (Settings.EQUAL_REPEAT_MODE)
            {
                case 1: repeat1.Checked = true; break;
                case 2: repeat2.Checked = true; break;
                default: repeat1.Checked = true; break;
            }
            switch (Settings.VALUE_REPEAT_MODE)
            {
                case 1: repeatval1.Checked = true; break;
                case 2: repeatval2.Checked = true; break;
                default: repeatval1.Checked = true; break;
            }
            switch (Settings.REPORT_PARAM_NAME_ALIGN)
            {
                case 1: align1.Checked = true; break;
                case 2: align2.Checked = true; break;
                case 3: align3.Checked = true; break;
                case 4: align4.Checked = true; break;
                // Unlike the other groups, an unknown alignment code falls back to the third
                // button, so it is saved back as 3.
                default: align3.Checked = true; break;
            }
            TempDir.Text = Settings.TEMP_DIR;
            // The buffer count and size appear as plain decimal text, and Button1Click parses them
            // back with Convert.ToInt32.
            Num_of_buf.Text = Convert.ToString(Settings.NUM_OF_FILE_BUF);
            Size_of_buf.Text = Convert.ToString(Settings.ALLOWED_MEMORY_SIZE);
            fTableColumnDelimeter.Text = Settings.TableColumnDelimeter;
        }

        #region Listeners
        /// <summary>
        /// Each group has exactly one checked button, so exactly one assignment per setting fires.
        /// The radio values, temp folder and delimiter are stored before any number is parsed.
        /// </summary>
        void Button1Click(object sender, System.EventArgs e)
        {
            if (mode1.Checked) Settings.PROT_MODE = 1;
            if (mode2.Checked) Settings.PROT_MODE = 2;
            if (mode3.Checked) Settings.PROT_MODE = 3;
            if (mode4.Checked) Settings.PROT_MODE = 4;
            if (mode5.Checked) Settings.PROT_MODE = 5;
            if (mode6.Checked) Settings.PROT_MODE = 6;
            if (mode7.Checked) Settings.PROT_MODE = 7;
            if (mode8.Checked) Settings.PROT_MODE = 8;
            if (time1.Checked) Settings.TIME_MODE = 1;
            if (time2.Checked) Settings.TIME_MODE = 2;
            if (repeat1.Checked) Settings.EQUAL_REPEAT_MODE = 1;
            if (repeat2.Checked) Settings.EQUAL_REPEAT_MODE = 2;
            if (repeatval1.Checked) Settings.VALUE_REPEAT_MODE = 1;
            if (repeatval2.Checked) Settings.VALUE_REPEAT_MODE = 2;
            if (align1.Checked)     Settings.REPORT_PARAM_NAME_ALIGN = 1;
            if (align2.Checked)     Settings.REPORT_PARAM_NAME_ALIGN = 2;
            if (align3.Checked)     Settings.REPORT_PARAM_NAME_ALIGN = 3;
            if (align4.Checked)     Settings.REPORT_PARAM_NAME_ALIGN = 4;
            // TempDir is read-only and changes only through the folder dialog, so an empty box
            // leaves the stored folder as it was.
            if (TempDir.Text != "") Settings.TEMP_DIR = TempDir.Text;
            Settings.TableColumnDelimeter = fTableColumnDelimeter.Text;
            // An empty, non-numeric or out-of-range value such as "1.5" or "99999999999" is
            // rethrown with a message and the form stays open. All earlier assignments have
            // already been applied by then. If only the size fails, NUM_OF_FILE_BUF has already
            // been updated.
            try
            {
                Settings.NUM_OF_FILE_BUF = Convert.ToInt32(Num_of_buf.Text);
            }
            catch (Exception)
            {
                throw new Exception("Число буферов задано не верно");
            }
            try
            {
                Settings.ALLOWED_MEMORY_SIZE = Convert.ToInt32(Size_of_buf.Text);
            }
            catch (Exception)
            {
                throw new Exception("Размер буфера задан не верно");
            }
            // The form closes only after both numbers parsed. Close, not Dispose, ends ShowDialog
            // under Mono too; MainForm disposes the form when ShowDialog returns.
            Close();
        }

        /// <summary>
        /// Opens the folder picker at the current path. Cancel leaves the box unchanged. OK stores
        /// the chosen path with a trailing separator, so "C:\tmp" becomes "C:\tmp\".
        /// </summary>
        void Button2Click(object sender, System.EventArgs e)
        {
            Dialog.SelectedPath = TempDir.Text;
            if (Dialog.ShowDialog(this) == DialogResult.OK)
            {
                TempDir.Text = Dialog.SelectedPath + System.IO.Path.DirectorySeparatorChar;
            };
        }

        #endregion Listeners

        private void mode6_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Writes ";" to Settings at once, so the default holds even if the form is closed without
        /// Apply. Apply then stores whatever text is in the box.
        /// </summary>
        private void bTableColumnDelimeterDefault_Click(object sender, EventArgs e)
        {
            Settings.TableColumnDelimeter = ";";
            fTableColumnDelimeter.Text = Settings.TableColumnDelimeter;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Forms Designer generated code
        /// <summary>
        /// Layout is suspended while the controls are built and nested, then resumed. Each radio
        /// button is added to its group box, which forms the exclusive sets. The icon is loaded
        /// from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
            this.mode = new GroupBox();
            this.mode8 = new RadioButton();
            this.mode7 = new RadioButton();
            this.mode6 = new RadioButton();
            this.mode5 = new RadioButton();
            this.mode4 = new RadioButton();
            this.mode3 = new RadioButton();
            this.mode2 = new RadioButton();
            this.mode1 = new RadioButton();
            this.time = new GroupBox();
            this.time2 = new RadioButton();
            this.time1 = new RadioButton();
            this.repeat = new GroupBox();
            this.repeat2 = new RadioButton();
            this.repeat1 = new RadioButton();
            this.button1 = new Button();
            this.Dialog = new FolderBrowserDialog();
            this.groupBox1 = new GroupBox();
            this.button2 = new Button();
            this.TempDir = new TextBox();
            this.Buf_param = new GroupBox();
            this.label2 = new Label();
            this.label1 = new Label();
            this.Size_of_buf = new TextBox();
            this.Num_of_buf = new TextBox();
            this.groupBox2 = new GroupBox();
            this.repeatval2 = new RadioButton();
            this.repeatval1 = new RadioButton();
            this.groupBox3 = new GroupBox();
            this.fTableColumnDelimeter = new TextBox();
            this.bTableColumnDelimeterDefault = new Button();
            this.groupBox4 = new GroupBox();
            this.align2 = new RadioButton();
            this.align3 = new RadioButton();
            this.align1 = new RadioButton();
            this.align4 = new RadioButton();
            this.mode.SuspendLayout();
            this.time.SuspendLayout();
            this.repeat.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.Buf_param.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // mode
            // 
            this.mode.Controls.Add(this.mode8);
            this.mode.Controls.Add(this.mode7);
            this.mode.Controls.Add(this.mode6);
            this.mode.Controls.Add(this.mode5);
            this.mode.Controls.Add(this.mode4);
            this.mode.Controls.Add(this.mode3);
            this.mode.Controls.Add(this.mode2);
            this.mode.Controls.Add(this.mode1);
            this.mode.Location = new Point(12, 15);
            this.mode.Name = "mode";
            this.mode.Size = new Size(174, 255);
            this.mode.TabIndex = 0;
            this.mode.TabStop = false;
            this.mode.Text = "Формат протокола";
            // 
            // mode8
            // 
            this.mode8.AutoSize = true;
            this.mode8.Location = new Point(6, 229);
            this.mode8.Name = "mode8";
            this.mode8.Size = new Size(148, 17);
            this.mode8.TabIndex = 7;
            this.mode8.TabStop = true;
            this.mode8.Text = "Статистика+HEX-файлы";
            this.mode8.UseVisualStyleBackColor = true;
            // 
            // mode7
            // 
            this.mode7.AutoSize = true;
            this.mode7.Location = new Point(6, 204);
            this.mode7.Name = "mode7";
            this.mode7.Size = new Size(84, 17);
            this.mode7.TabIndex = 6;
            this.mode7.TabStop = true;
            this.mode7.Text = "HEX-файлы";
            this.mode7.UseVisualStyleBackColor = true;
            // 
            // mode6
            // 
            this.mode6.AutoSize = true;
            this.mode6.Location = new Point(6, 179);
            this.mode6.Name = "mode6";
            this.mode6.Size = new Size(83, 17);
            this.mode6.TabIndex = 5;
            this.mode6.TabStop = true;
            this.mode6.Text = "Статистика";
            this.mode6.UseVisualStyleBackColor = true;
            this.mode6.CheckedChanged += new EventHandler(this.mode6_CheckedChanged);
            // 
            // mode5
            // 
            this.mode5.Location = new Point(6, 147);
            this.mode5.Name = "mode5";
            this.mode5.Size = new Size(162, 24);
            this.mode5.TabIndex = 4;
            this.mode5.TabStop = true;
            this.mode5.Text = "BIN-файл с сортировкой";
            this.mode5.UseVisualStyleBackColor = true;
            // 
            // mode4
            // 
            this.mode4.Location = new Point(6, 115);
            this.mode4.Name = "mode4";
            this.mode4.Size = new Size(162, 24);
            this.mode4.TabIndex = 3;
            this.mode4.TabStop = true;
            this.mode4.Text = "BIN-файл без сортировки";
            this.mode4.UseVisualStyleBackColor = true;
            // 
            // mode3
            // 
            this.mode3.Location = new Point(6, 83);
            this.mode3.Name = "mode3";
            this.mode3.Size = new Size(162, 24);
            this.mode3.TabIndex = 2;
            this.mode3.TabStop = true;
            this.mode3.Text = "Таблица";
            this.mode3.UseVisualStyleBackColor = true;
            // 
            // mode2
            // 
            this.mode2.Location = new Point(6, 51);
            this.mode2.Name = "mode2";
            this.mode2.Size = new Size(162, 24);
            this.mode2.TabIndex = 1;
            this.mode2.TabStop = true;
            this.mode2.Text = "Протокол с сортировкой";
            this.mode2.UseVisualStyleBackColor = true;
            // 
            // mode1
            // 
            this.mode1.Location = new Point(6, 19);
            this.mode1.Name = "mode1";
            this.mode1.Size = new Size(162, 24);
            this.mode1.TabIndex = 0;
            this.mode1.TabStop = true;
            this.mode1.Text = "Протокол без сортировки";
            this.mode1.UseVisualStyleBackColor = true;
            // 
            // time
            // 
            this.time.Controls.Add(this.time2);
            this.time.Controls.Add(this.time1);
            this.time.Location = new Point(192, 15);
            this.time.Name = "time";
            this.time.Size = new Size(110, 79);
            this.time.TabIndex = 1;
            this.time.TabStop = false;
            this.time.Text = "Формат времени";
            // 
            // time2
            // 
            this.time2.Location = new Point(6, 49);
            this.time2.Name = "time2";
            this.time2.Size = new Size(98, 24);
            this.time2.TabIndex = 1;
            this.time2.TabStop = true;
            this.time2.Text = "БШВ";
            this.time2.UseVisualStyleBackColor = true;
            // 
            // time1
            // 
            this.time1.Location = new Point(6, 19);
            this.time1.Name = "time1";
            this.time1.Size = new Size(98, 24);
            this.time1.TabIndex = 0;
            this.time1.TabStop = true;
            this.time1.Text = "Дата-время";
            this.time1.UseVisualStyleBackColor = true;
            // 
            // repeat
            // 
            this.repeat.Controls.Add(this.repeat2);
            this.repeat.Controls.Add(this.repeat1);
            this.repeat.Location = new Point(12, 276);
            this.repeat.Name = "repeat";
            this.repeat.Size = new Size(149, 81);
            this.repeat.TabIndex = 2;
            this.repeat.TabStop = false;
            this.repeat.Text = "Повторы параметров";
            // 
            // repeat2
            // 
            this.repeat2.Location = new Point(6, 49);
            this.repeat2.Name = "repeat2";
            this.repeat2.Size = new Size(98, 24);
            this.repeat2.TabIndex = 1;
            this.repeat2.TabStop = true;
            this.repeat2.Text = "Оставить";
            this.repeat2.UseVisualStyleBackColor = true;
            // 
            // repeat1
            // 
            this.repeat1.Location = new Point(6, 19);
            this.repeat1.Name = "repeat1";
            this.repeat1.Size = new Size(98, 24);
            this.repeat1.TabIndex = 0;
            this.repeat1.TabStop = true;
            this.repeat1.Text = "Убрать";
            this.repeat1.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.button1.Location = new Point(119, 618);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "Применить";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.Button1Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.button2);
            this.groupBox1.Controls.Add(this.TempDir);
            this.groupBox1.Location = new Point(11, 363);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(290, 72);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Временная папка";
            // 
            // button2
            // 
            this.button2.Location = new Point(6, 45);
            this.button2.Name = "button2";
            this.button2.Size = new Size(75, 23);
            this.button2.TabIndex = 8;
            this.button2.Text = "Выбрать";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.Button2Click);
            // 
            // TempDir
            // 
            this.TempDir.Location = new Point(6, 19);
            this.TempDir.Name = "TempDir";
            this.TempDir.ReadOnly = true;
            this.TempDir.Size = new Size(278, 20);
            this.TempDir.TabIndex = 7;
            // 
            // Buf_param
            // 
            this.Buf_param.Controls.Add(this.label2);
            this.Buf_param.Controls.Add(this.label1);
            this.Buf_param.Controls.Add(this.Size_of_buf);
            this.Buf_param.Controls.Add(this.Num_of_buf);
            this.Buf_param.Location = new Point(11, 441);
            this.Buf_param.Name = "Buf_param";
            this.Buf_param.Size = new Size(289, 74);
            this.Buf_param.TabIndex = 6;
            this.Buf_param.TabStop = false;
            this.Buf_param.Text = "Параметры буфера сортировки";
            // 
            // label2
            // 
            this.label2.Location = new Point(88, 48);
            this.label2.Name = "label2";
            this.label2.Size = new Size(196, 17);
            this.label2.TabIndex = 3;
            this.label2.Text = "Размер буфера сортировки (в КБ)";
            // 
            // label1
            // 
            this.label1.Location = new Point(87, 22);
            this.label1.Name = "label1";
            this.label1.Size = new Size(196, 17);
            this.label1.TabIndex = 2;
            this.label1.Text = "Число буферов сортировки";
            // 
            // Size_of_buf
            // 
            this.Size_of_buf.Location = new Point(6, 45);
            this.Size_of_buf.Name = "Size_of_buf";
            this.Size_of_buf.Size = new Size(75, 20);
            this.Size_of_buf.TabIndex = 1;
            // 
            // Num_of_buf
            // 
            this.Num_of_buf.Location = new Point(6, 19);
            this.Num_of_buf.Name = "Num_of_buf";
            this.Num_of_buf.Size = new Size(75, 20);
            this.Num_of_buf.TabIndex = 0;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.repeatval2);
            this.groupBox2.Controls.Add(this.repeatval1);
            this.groupBox2.Location = new Point(167, 276);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(135, 81);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Повторы значений";
            // 
            // repeatval2
            // 
            this.repeatval2.Location = new Point(6, 49);
            this.repeatval2.Name = "repeatval2";
            this.repeatval2.Size = new Size(98, 24);
            this.repeatval2.TabIndex = 1;
            this.repeatval2.TabStop = true;
            this.repeatval2.Text = "Оставить";
            this.repeatval2.UseVisualStyleBackColor = true;
            // 
            // repeatval1
            // 
            this.repeatval1.Location = new Point(6, 19);
            this.repeatval1.Name = "repeatval1";
            this.repeatval1.Size = new Size(98, 24);
            this.repeatval1.TabIndex = 0;
            this.repeatval1.TabStop = true;
            this.repeatval1.Text = "Убрать";
            this.repeatval1.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.fTableColumnDelimeter);
            this.groupBox3.Controls.Add(this.bTableColumnDelimeterDefault);
            this.groupBox3.Location = new Point(192, 100);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(110, 86);
            this.groupBox3.TabIndex = 8;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Разделитель колонок";
            // 
            // fTableColumnDelimeter
            // 
            this.fTableColumnDelimeter.Location = new Point(6, 33);
            this.fTableColumnDelimeter.Name = "fTableColumnDelimeter";
            this.fTableColumnDelimeter.Size = new Size(98, 20);
            this.fTableColumnDelimeter.TabIndex = 1;
            // 
            // bTableColumnDelimeterDefault
            // 
            this.bTableColumnDelimeterDefault.Location = new Point(6, 57);
            this.bTableColumnDelimeterDefault.Name = "bTableColumnDelimeterDefault";
            this.bTableColumnDelimeterDefault.Size = new Size(96, 23);
            this.bTableColumnDelimeterDefault.TabIndex = 0;
            this.bTableColumnDelimeterDefault.Text = "По-умолчанию";
            this.bTableColumnDelimeterDefault.UseVisualStyleBackColor = true;
            this.bTableColumnDelimeterDefault.Click += new EventHandler(this.bTableColumnDelimeterDefault_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.align4);
            this.groupBox4.Controls.Add(this.align2);
            this.groupBox4.Controls.Add(this.align3);
            this.groupBox4.Controls.Add(this.align1);
            this.groupBox4.Location = new Point(12, 521);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new Size(288, 91);
            this.groupBox4.TabIndex = 9;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Выравнивание имени параметра в отчете";
            // 
            // align2
            // 
            this.align2.BackColor = Color.Transparent;
            this.align2.Location = new Point(6, 43);
            this.align2.Name = "align2";
            this.align2.Size = new Size(124, 24);
            this.align2.TabIndex = 2;
            this.align2.TabStop = true;
            this.align2.Text = "По центру";
            this.align2.UseVisualStyleBackColor = false;
            // 
            // align3
            // 
            this.align3.BackColor = Color.Transparent;
            this.align3.Location = new Point(5, 67);
            this.align3.Name = "align3";
            this.align3.Size = new Size(125, 24);
            this.align3.TabIndex = 1;
            this.align3.TabStop = true;
            this.align3.Text = "По правому краю";
            this.align3.UseVisualStyleBackColor = false;
            // 
            // align1
            // 
            this.align1.BackColor = Color.Transparent;
            this.align1.Location = new Point(6, 19);
            this.align1.Name = "align1";
            this.align1.Size = new Size(124, 24);
            this.align1.TabIndex = 0;
            this.align1.TabStop = true;
            this.align1.Text = "По левому краю";
            this.align1.UseVisualStyleBackColor = false;
            // 
            // align4
            // 
            this.align4.BackColor = Color.Transparent;
            this.align4.Location = new Point(107, 43);
            this.align4.Name = "align4";
            this.align4.Size = new Size(125, 24);
            this.align4.TabIndex = 3;
            this.align4.TabStop = true;
            this.align4.Text = "Без выравнивания";
            this.align4.UseVisualStyleBackColor = false;
            // 
            // SettingsForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(313, 644);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.Buf_param);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.repeat);
            this.Controls.Add(this.time);
            this.Controls.Add(this.mode);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SettingsForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.mode.ResumeLayout(false);
            this.mode.PerformLayout();
            this.time.ResumeLayout(false);
            this.repeat.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.Buf_param.ResumeLayout(false);
            this.Buf_param.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

    }
}
