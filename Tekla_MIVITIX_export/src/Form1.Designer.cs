namespace Tekla_MIVITIX_export
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBoxLogo = new System.Windows.Forms.PictureBox();
            this.buttonExport = new System.Windows.Forms.Button();
            this.checkBoxLibrary = new System.Windows.Forms.CheckBox();
            this.buttonUdas = new System.Windows.Forms.Button();
            this.buttonSaveSettings = new System.Windows.Forms.Button();
            this.listViewUdas = new System.Windows.Forms.ListView();
            this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderType = new System.Windows.Forms.ColumnHeader();
            this.labelStatus = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxLogo
            // 
            this.pictureBoxLogo.Image = global::Tekla_MIVITIX_export.Properties.Resources.SeltaDex_logo;
            this.pictureBoxLogo.Location = new System.Drawing.Point(12, 12);
            this.pictureBoxLogo.Name = "pictureBoxLogo";
            this.pictureBoxLogo.Size = new System.Drawing.Size(200, 60);
            this.pictureBoxLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxLogo.TabStop = false;
            // 
            // buttonExport
            // 
            this.buttonExport.Location = new System.Drawing.Point(12, 84);
            this.buttonExport.Name = "buttonExport";
            this.buttonExport.Size = new System.Drawing.Size(120, 27);
            this.buttonExport.TabIndex = 0;
            this.buttonExport.Text = "Export";
            this.buttonExport.Click += new System.EventHandler(this.buttonExport_Click);
            // 
            // checkBoxLibrary
            // 
            this.checkBoxLibrary.AutoSize = true;
            this.checkBoxLibrary.Location = new System.Drawing.Point(140, 89);
            this.checkBoxLibrary.Name = "checkBoxLibrary";
            this.checkBoxLibrary.TabIndex = 1;
            this.checkBoxLibrary.Text = "Send through the Seltator library (console)";
            // 
            // buttonUdas
            // 
            this.buttonUdas.Location = new System.Drawing.Point(12, 117);
            this.buttonUdas.Name = "buttonUdas";
            this.buttonUdas.Size = new System.Drawing.Size(120, 27);
            this.buttonUdas.TabIndex = 2;
            this.buttonUdas.Text = "UDAs";
            this.buttonUdas.Click += new System.EventHandler(this.buttonUdas_Click);
            // 
            // buttonSaveSettings
            // 
            this.buttonSaveSettings.Location = new System.Drawing.Point(12, 150);
            this.buttonSaveSettings.Name = "buttonSaveSettings";
            this.buttonSaveSettings.Size = new System.Drawing.Size(120, 27);
            this.buttonSaveSettings.TabIndex = 3;
            this.buttonSaveSettings.Text = "Save settings";
            this.buttonSaveSettings.Click += new System.EventHandler(this.buttonSaveSettings_Click);
            // 
            // listViewUdas
            // 
            this.listViewUdas.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderName,
            this.columnHeaderType});
            this.listViewUdas.Location = new System.Drawing.Point(140, 117);
            this.listViewUdas.Name = "listViewUdas";
            this.listViewUdas.Size = new System.Drawing.Size(300, 160);
            this.listViewUdas.TabIndex = 4;
            this.listViewUdas.View = System.Windows.Forms.View.Details;
            // 
            // columnHeaderName
            // 
            this.columnHeaderName.Text = "UDA";
            this.columnHeaderName.Width = 180;
            // 
            // columnHeaderType
            // 
            this.columnHeaderType.Text = "Type";
            this.columnHeaderType.Width = 100;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(12, 287);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.UseMnemonic = false;
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(452, 310);
            this.Controls.Add(this.pictureBoxLogo);
            this.Controls.Add(this.buttonExport);
            this.Controls.Add(this.checkBoxLibrary);
            this.Controls.Add(this.buttonUdas);
            this.Controls.Add(this.buttonSaveSettings);
            this.Controls.Add(this.listViewUdas);
            this.Controls.Add(this.labelStatus);
            this.Name = "Form1";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox pictureBoxLogo;
        private System.Windows.Forms.Button buttonExport;
        internal System.Windows.Forms.CheckBox checkBoxLibrary;
        private System.Windows.Forms.Button buttonUdas;
        private System.Windows.Forms.Button buttonSaveSettings;
        internal System.Windows.Forms.ListView listViewUdas;
        private System.Windows.Forms.ColumnHeader columnHeaderName;
        private System.Windows.Forms.ColumnHeader columnHeaderType;
        internal System.Windows.Forms.Label labelStatus;
    }
}
