using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
namespace CalroRen
{
    public partial class Form1 : Form
    {
        private GroupBox selectFileBox;
        private Button selectFileBtn;
        private Label label1;
        private TextBox fileName;
        private OpenFileDialog selectFileDialog;
        private GroupBox groupBox1;
        private ListBox AvailablePorts;
        private Label label2;
        private System.Windows.Forms.Timer connectionPortRefresher;
        private SerialPort SerialPortComm;
        private GroupBox exeBox;
        private TextBox statusText;
        private Button exeBtn;
        private PictureBox pictureBox1;
        private RadioButton baudRate2;
        private RadioButton baudRate1;
        private Label label3;
        private IContainer components = null;
        private bool ExecutingFlag;
        private Queue buffer;
        private byte[] expected_buffer;
        private int expected_buffer_idx;
        private StatusStrip statusStrip1;
        private ToolStripProgressBar StatusProgress;
        private ToolStripStatusLabel StatusLabel;
        private BackgroundWorker writeWork;
        private bool enableStoring;
        private SerialPort SerialPortCommTmp;
        private Label label4;
        private string textToAppend;
        private RadioButton baudRate3;
        private byte[][] fileData;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.selectFileBox = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.selectFileBtn = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.fileName = new System.Windows.Forms.TextBox();
            this.selectFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.baudRate3 = new System.Windows.Forms.RadioButton();
            this.baudRate2 = new System.Windows.Forms.RadioButton();
            this.baudRate1 = new System.Windows.Forms.RadioButton();
            this.label3 = new System.Windows.Forms.Label();
            this.AvailablePorts = new System.Windows.Forms.ListBox();
            this.label2 = new System.Windows.Forms.Label();
            this.connectionPortRefresher = new System.Windows.Forms.Timer(this.components);
            this.SerialPortComm = new System.IO.Ports.SerialPort(this.components);
            this.exeBox = new System.Windows.Forms.GroupBox();
            this.exeBtn = new System.Windows.Forms.Button();
            this.statusText = new System.Windows.Forms.TextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.StatusProgress = new System.Windows.Forms.ToolStripProgressBar();
            this.StatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.writeWork = new System.ComponentModel.BackgroundWorker();
            this.selectFileBox.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.exeBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // selectFileBox
            // 
            this.selectFileBox.Controls.Add(this.label4);
            this.selectFileBox.Controls.Add(this.selectFileBtn);
            this.selectFileBox.Controls.Add(this.label1);
            this.selectFileBox.Controls.Add(this.fileName);
            this.selectFileBox.Location = new System.Drawing.Point(12, 12);
            this.selectFileBox.Name = "selectFileBox";
            this.selectFileBox.Size = new System.Drawing.Size(586, 79);
            this.selectFileBox.TabIndex = 0;
            this.selectFileBox.TabStop = false;
            this.selectFileBox.Text = "Seleziona il file";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(127, 54);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(333, 13);
            this.label4.TabIndex = 3;
            this.label4.Text = "E\' anche possibile trascinare ovunque nella finestra il file da elaborare";
            // 
            // selectFileBtn
            // 
            this.selectFileBtn.AutoSize = true;
            this.selectFileBtn.Location = new System.Drawing.Point(476, 17);
            this.selectFileBtn.Name = "selectFileBtn";
            this.selectFileBtn.Size = new System.Drawing.Size(104, 23);
            this.selectFileBtn.TabIndex = 2;
            this.selectFileBtn.Text = "Sfoglia...";
            this.selectFileBtn.UseVisualStyleBackColor = true;
            this.selectFileBtn.Click += new System.EventHandler(this.selectFileBtn_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(57, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Nome file: ";
            // 
            // fileName
            // 
            this.fileName.Location = new System.Drawing.Point(69, 19);
            this.fileName.Name = "fileName";
            this.fileName.ReadOnly = true;
            this.fileName.Size = new System.Drawing.Size(401, 20);
            this.fileName.TabIndex = 0;
            this.fileName.TextChanged += new System.EventHandler(this.fileName_TextChanged);
            // 
            // selectFileDialog
            // 
            this.selectFileDialog.DefaultExt = "*.s19";
            this.selectFileDialog.Filter = "S19 file(*.s19)|*.s19";
            this.selectFileDialog.Title = "Selezionare il file";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.baudRate3);
            this.groupBox1.Controls.Add(this.baudRate2);
            this.groupBox1.Controls.Add(this.baudRate1);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.AvailablePorts);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Location = new System.Drawing.Point(12, 97);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(448, 107);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Porte di connesione";
            // 
            // baudRate3
            // 
            this.baudRate3.AutoSize = true;
            this.baudRate3.Location = new System.Drawing.Point(269, 32);
            this.baudRate3.Name = "baudRate3";
            this.baudRate3.Size = new System.Drawing.Size(55, 17);
            this.baudRate3.TabIndex = 11;
            this.baudRate3.Text = "19200";
            this.baudRate3.UseVisualStyleBackColor = true;
            this.baudRate3.CheckedChanged += new System.EventHandler(this.baudRate3_CheckedChanged);
            // 
            // baudRate2
            // 
            this.baudRate2.AutoSize = true;
            this.baudRate2.Location = new System.Drawing.Point(269, 78);
            this.baudRate2.Name = "baudRate2";
            this.baudRate2.Size = new System.Drawing.Size(47, 17);
            this.baudRate2.TabIndex = 10;
            this.baudRate2.Text = "USB";
            this.baudRate2.UseVisualStyleBackColor = true;
            this.baudRate2.CheckedChanged += new System.EventHandler(this.baudRate2_CheckedChanged);
            // 
            // baudRate1
            // 
            this.baudRate1.AutoSize = true;
            this.baudRate1.Location = new System.Drawing.Point(269, 55);
            this.baudRate1.Name = "baudRate1";
            this.baudRate1.Size = new System.Drawing.Size(49, 17);
            this.baudRate1.TabIndex = 9;
            this.baudRate1.Text = "9600";
            this.baudRate1.UseVisualStyleBackColor = true;
            this.baudRate1.CheckedChanged += new System.EventHandler(this.baudRate1_CheckedChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(266, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(56, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Baud rate:";
            // 
            // AvailablePorts
            // 
            this.AvailablePorts.FormattingEnabled = true;
            this.AvailablePorts.Location = new System.Drawing.Point(98, 19);
            this.AvailablePorts.Name = "AvailablePorts";
            this.AvailablePorts.ScrollAlwaysVisible = true;
            this.AvailablePorts.Size = new System.Drawing.Size(150, 82);
            this.AvailablePorts.TabIndex = 7;
            this.AvailablePorts.SelectedIndexChanged += new System.EventHandler(this.AvailablePorts_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 19);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(86, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Porte disponibili: ";
            // 
            // connectionPortRefresher
            // 
            this.connectionPortRefresher.Enabled = true;
            this.connectionPortRefresher.Interval = 2000;
            this.connectionPortRefresher.Tick += new System.EventHandler(this.connectionPortRefresher_Tick);
            // 
            // SerialPortComm
            // 
            this.SerialPortComm.BaudRate = 4800;
            this.SerialPortComm.ParityReplace = ((byte)(100));
            this.SerialPortComm.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.SerialPortComm_DataReceived);
            // 
            // exeBox
            // 
            this.exeBox.Controls.Add(this.exeBtn);
            this.exeBox.Controls.Add(this.statusText);
            this.exeBox.Enabled = false;
            this.exeBox.Location = new System.Drawing.Point(12, 210);
            this.exeBox.Name = "exeBox";
            this.exeBox.Size = new System.Drawing.Size(580, 170);
            this.exeBox.TabIndex = 2;
            this.exeBox.TabStop = false;
            this.exeBox.Text = "Elaborazione";
            // 
            // exeBtn
            // 
            this.exeBtn.Location = new System.Drawing.Point(46, 42);
            this.exeBtn.Name = "exeBtn";
            this.exeBtn.Size = new System.Drawing.Size(119, 87);
            this.exeBtn.TabIndex = 1;
            this.exeBtn.Text = "Avvia";
            this.exeBtn.UseVisualStyleBackColor = true;
            this.exeBtn.Click += new System.EventHandler(this.exeBtn_Click);
            // 
            // statusText
            // 
            this.statusText.Location = new System.Drawing.Point(217, 19);
            this.statusText.Multiline = true;
            this.statusText.Name = "statusText";
            this.statusText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.statusText.Size = new System.Drawing.Size(357, 145);
            this.statusText.TabIndex = 0;
            this.statusText.TextChanged += new System.EventHandler(this.statusText_TextChanged);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(420, 113);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(166, 72);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StatusProgress,
            this.StatusLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 383);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(610, 22);
            this.statusStrip1.TabIndex = 4;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // StatusProgress
            // 
            this.StatusProgress.Name = "StatusProgress";
            this.StatusProgress.Size = new System.Drawing.Size(100, 16);
            this.StatusProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // StatusLabel
            // 
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(43, 17);
            this.StatusLabel.Text = "Pronto";
            // 
            // writeWork
            // 
            this.writeWork.DoWork += new System.ComponentModel.DoWorkEventHandler(this.writeWork_DoWork);
            // 
            // Form1
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(610, 405);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.exeBox);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.selectFileBox);
            this.Name = "Form1";
            this.Text = "CalroRen Win 10";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form1_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1_DragEnter);
            this.selectFileBox.ResumeLayout(false);
            this.selectFileBox.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.exeBox.ResumeLayout(false);
            this.exeBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
