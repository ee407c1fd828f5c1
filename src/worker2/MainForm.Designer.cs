using System;
using System.Text;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace worker2
{
    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button OpenCSV;
        private System.Windows.Forms.OpenFileDialog Dialog;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button OpenKDR;
        private System.Windows.Forms.Button OpenSBL;
        public System.Windows.Forms.RichTextBox LOG;
        private System.Windows.Forms.Button OpenSett;

        private DecodedTMI TMI = new DecodedTMI();

        public MainForm()
        {
            this.InitializeComponent();

            this.Text = "worker2 " + Settings.AppVersion + " Пример - отдел 7 - Иванов И.И.";
        }


        void OpenCSVClick(object sender, EventArgs e)
        {
            Dialog.Filter = "csv|*.csv|all|*.*";
            if (Dialog.ShowDialog() == DialogResult.OK)
            {
                TMI.OpenShablon(Dialog.FileName, SHABLON_MODE.CSV);
                MessageBox.Show("Шаблон загружен", "worker2");
            }
        }

        void OpenKDRClick(object sender, EventArgs e)
        {
            Dialog.Filter = "kdr|*.kdr|all|*.*";
            if (Dialog.ShowDialog() == DialogResult.OK)
            {
                TMI.KDRFilename = Dialog.FileName;
                MessageBox.Show("Телеметрия выбрана", "worker2");
            }
        }

        void DecodeBtnClick(object sender, EventArgs e)
        {
            TMI.Work();
            MessageBox.Show("Телеметрия расшифрована", "worker2");
        }

        void OpenSettClick(object sender, EventArgs e)
        {
            using (SettingsForm f = new SettingsForm())
                f.ShowDialog(this);
        }

        void OpenSBLClick(object sender, EventArgs e)
        {
            Dialog.Filter = "sbl|*.sbl|all|*.*";
            if (Dialog.ShowDialog() == DialogResult.OK)
            {
                TMI.OpenShablon(Dialog.FileName, SHABLON_MODE.INI);
                MessageBox.Show("Шаблон загружен", "worker2");
            }
        }

        void Button4Click(object sender, EventArgs e)
        {
            MessageBox.Show("Отчет составлен", "worker2");
        }

        void Button5Click(object sender, EventArgs e)
        {
        }

        void Button1Click(object sender, EventArgs e)
        {
            TMI.Work();
            MessageBox.Show("Телеметрия расшифрована\nСмотрите файл\n" + TMI.OutTXTFileName, "worker2");
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.Dialog = new System.Windows.Forms.OpenFileDialog();
            this.panel1 = new System.Windows.Forms.Panel();
            this.button1 = new System.Windows.Forms.Button();
            this.OpenSett = new System.Windows.Forms.Button();
            this.OpenSBL = new System.Windows.Forms.Button();
            this.OpenKDR = new System.Windows.Forms.Button();
            this.OpenCSV = new System.Windows.Forms.Button();
            this.LOG = new System.Windows.Forms.RichTextBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.AutoSize = true;
            this.panel1.BorderStyle = BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.button1);
            this.panel1.Controls.Add(this.OpenSett);
            this.panel1.Controls.Add(this.OpenSBL);
            this.panel1.Controls.Add(this.OpenKDR);
            this.panel1.Controls.Add(this.OpenCSV);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Margin = new Padding(0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(696, 33);
            this.panel1.TabIndex = 3;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(557, 3);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(132, 23);
            this.button1.TabIndex = 12;
            this.button1.Text = "Расшифровать";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.Button1Click);
            // 
            // OpenSett
            // 
            this.OpenSett.Location = new System.Drawing.Point(419, 3);
            this.OpenSett.Name = "OpenSett";
            this.OpenSett.Size = new System.Drawing.Size(132, 23);
            this.OpenSett.TabIndex = 11;
            this.OpenSett.Text = "Настройки";
            this.OpenSett.UseVisualStyleBackColor = true;
            this.OpenSett.Click += new System.EventHandler(this.OpenSettClick);
            // 
            // OpenSBL
            // 
            this.OpenSBL.Location = new System.Drawing.Point(143, 3);
            this.OpenSBL.Name = "OpenSBL";
            this.OpenSBL.Size = new System.Drawing.Size(132, 23);
            this.OpenSBL.TabIndex = 5;
            this.OpenSBL.Text = "Открыть шаблон SBL";
            this.OpenSBL.UseVisualStyleBackColor = true;
            this.OpenSBL.Click += new System.EventHandler(this.OpenSBLClick);
            // 
            // OpenKDR
            // 
            this.OpenKDR.Location = new System.Drawing.Point(281, 3);
            this.OpenKDR.Name = "OpenKDR";
            this.OpenKDR.Size = new System.Drawing.Size(132, 23);
            this.OpenKDR.TabIndex = 4;
            this.OpenKDR.Text = "Открыть телеметрию";
            this.OpenKDR.UseVisualStyleBackColor = true;
            this.OpenKDR.Click += new System.EventHandler(this.OpenKDRClick);
            // 
            // OpenCSV
            // 
            this.OpenCSV.Location = new System.Drawing.Point(3, 3);
            this.OpenCSV.Name = "OpenCSV";
            this.OpenCSV.Size = new System.Drawing.Size(134, 23);
            this.OpenCSV.TabIndex = 3;
            this.OpenCSV.Text = "Открыть шаблон  CSV";
            this.OpenCSV.UseVisualStyleBackColor = true;
            this.OpenCSV.Click += new System.EventHandler(this.OpenCSVClick);
            // 
            // LOG
            // 
            this.LOG.Dock = DockStyle.Fill;
            this.LOG.Location = new System.Drawing.Point(0,33);
            this.LOG.Name = "LOG";
            this.LOG.Size = new System.Drawing.Size(696, 238);
            this.LOG.TabIndex = 4;
            this.LOG.Text = resources.GetString("LOG.Text");
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(696, 271);
            this.Controls.Add(this.LOG);
            this.Controls.Add(this.panel1);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "worker2 - 28.6.2013.0";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
