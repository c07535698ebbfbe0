namespace SuperSpia.UI
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.MenuStrip menuPrincipale;
        private System.Windows.Forms.ToolStripMenuItem menuSblocco;
        private System.Windows.Forms.ToolStripMenuItem menuArchivio;
        private System.Windows.Forms.ToolStripMenuItem voceConsulta;
        private System.Windows.Forms.ToolStripMenuItem voceAggiorna;
        private System.Windows.Forms.ToolStripMenuItem voceEsci;
        private System.Windows.Forms.ToolStripMenuItem menuStatistica;
        private System.Windows.Forms.ToolStripMenuItem voceSpia;
        private System.Windows.Forms.ToolStripMenuItem voceSpiaOttimale;
        private System.Windows.Forms.ToolStripMenuItem voceSpiaRuotaOttimale;
        private System.Windows.Forms.ToolStripMenuItem menuAiuto;
        private System.Windows.Forms.ToolStripMenuItem voceGuida;
        private System.Windows.Forms.StatusStrip barraStato;
        private System.Windows.Forms.ToolStripStatusLabel lblStato;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelNoi;
        private System.Windows.Forms.Label lblRiepilogo;
        private System.Windows.Forms.Label labelLicenseInfo1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.menuPrincipale = new System.Windows.Forms.MenuStrip();
            this.menuSblocco = new System.Windows.Forms.ToolStripMenuItem();
            this.menuArchivio = new System.Windows.Forms.ToolStripMenuItem();
            this.voceConsulta = new System.Windows.Forms.ToolStripMenuItem();
            this.voceAggiorna = new System.Windows.Forms.ToolStripMenuItem();
            this.voceEsci = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStatistica = new System.Windows.Forms.ToolStripMenuItem();
            this.voceSpia = new System.Windows.Forms.ToolStripMenuItem();
            this.voceSpiaOttimale = new System.Windows.Forms.ToolStripMenuItem();
            this.voceSpiaRuotaOttimale = new System.Windows.Forms.ToolStripMenuItem();
            this.menuAiuto = new System.Windows.Forms.ToolStripMenuItem();
            this.voceGuida = new System.Windows.Forms.ToolStripMenuItem();
            this.barraStato = new System.Windows.Forms.StatusStrip();
            this.lblStato = new System.Windows.Forms.ToolStripStatusLabel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelNoi = new System.Windows.Forms.Label();
            this.lblRiepilogo = new System.Windows.Forms.Label();
            this.labelLicenseInfo1 = new System.Windows.Forms.Label();
            this.menuPrincipale.SuspendLayout();
            this.barraStato.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuPrincipale
            // 
            this.menuPrincipale.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuSblocco,
            this.menuArchivio,
            this.menuStatistica,
            this.menuAiuto});
            this.menuPrincipale.Location = new System.Drawing.Point(0, 0);
            this.menuPrincipale.Name = "menuPrincipale";
            this.menuPrincipale.Size = new System.Drawing.Size(1000, 24);
            this.menuPrincipale.TabIndex = 0;
            this.menuPrincipale.Text = "menuPrincipale";
            // 
            // menuSblocco
            // 
            this.menuSblocco.Name = "menuSblocco";
            this.menuSblocco.Size = new System.Drawing.Size(127, 20);
            this.menuSblocco.Text = "S&blocco programma";
            this.menuSblocco.Click += new System.EventHandler(this.SbloccoProgramma_Click);
            // 
            // menuArchivio
            // 
            this.menuArchivio.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.voceConsulta,
            this.voceAggiorna,
            this.voceEsci});
            this.menuArchivio.Name = "menuArchivio";
            this.menuArchivio.Size = new System.Drawing.Size(63, 20);
            this.menuArchivio.Text = "&Archivio";
            // 
            // voceConsulta
            // 
            this.voceConsulta.Name = "voceConsulta";
            this.voceConsulta.Size = new System.Drawing.Size(130, 22);
            this.voceConsulta.Text = "&Consulta...";
            this.voceConsulta.Click += new System.EventHandler(this.VoceConsulta_Click);
            // 
            // voceAggiorna
            // 
            this.voceAggiorna.Name = "voceAggiorna";
            this.voceAggiorna.Size = new System.Drawing.Size(130, 22);
            this.voceAggiorna.Text = "&Aggiorna";
            this.voceAggiorna.Click += new System.EventHandler(this.VoceAggiorna_Click);
            // 
            // voceEsci
            // 
            this.voceEsci.Name = "voceEsci";
            this.voceEsci.Size = new System.Drawing.Size(130, 22);
            this.voceEsci.Text = "&Esci";
            this.voceEsci.Click += new System.EventHandler(this.VoceEsci_Click);
            // 
            // menuStatistica
            // 
            this.menuStatistica.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.voceSpia,
            this.voceSpiaOttimale,
            this.voceSpiaRuotaOttimale});
            this.menuStatistica.Name = "menuStatistica";
            this.menuStatistica.Size = new System.Drawing.Size(66, 20);
            this.menuStatistica.Text = "&Statistica";
            // 
            // voceSpia
            // 
            this.voceSpia.Name = "voceSpia";
            this.voceSpia.Size = new System.Drawing.Size(232, 22);
            this.voceSpia.Text = "Analisi numeri &spia...";
            this.voceSpia.Click += new System.EventHandler(this.VoceSpia_Click);
            // 
            // voceSpiaOttimale
            // 
            this.voceSpiaOttimale.Name = "voceSpiaOttimale";
            this.voceSpiaOttimale.Size = new System.Drawing.Size(232, 22);
            this.voceSpiaOttimale.Text = "Ricerca spia &ottimale...";
            this.voceSpiaOttimale.Click += new System.EventHandler(this.VoceSpiaOttimale_Click);
            // 
            // voceSpiaRuotaOttimale
            // 
            this.voceSpiaRuotaOttimale.Name = "voceSpiaRuotaOttimale";
            this.voceSpiaRuotaOttimale.Size = new System.Drawing.Size(232, 22);
            this.voceSpiaRuotaOttimale.Text = "Ricerca spia e &ruota ottimale...";
            this.voceSpiaRuotaOttimale.Click += new System.EventHandler(this.VoceSpiaRuotaOttimale_Click);
            // 
            // menuAiuto
            // 
            this.menuAiuto.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.voceGuida});
            this.menuAiuto.Name = "menuAiuto";
            this.menuAiuto.Size = new System.Drawing.Size(24, 20);
            this.menuAiuto.Text = "&?";
            // 
            // voceGuida
            // 
            this.voceGuida.Name = "voceGuida";
            this.voceGuida.ShortcutKeys = System.Windows.Forms.Keys.F1;
            this.voceGuida.Size = new System.Drawing.Size(192, 22);
            this.voceGuida.Text = "&Guida di SuperSpia";
            this.voceGuida.Click += new System.EventHandler(this.VoceGuida_Click);
            // 
            // barraStato
            // 
            this.barraStato.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblStato});
            this.barraStato.Location = new System.Drawing.Point(0, 550);
            this.barraStato.Name = "barraStato";
            this.barraStato.Size = new System.Drawing.Size(1000, 22);
            this.barraStato.TabIndex = 1;
            this.barraStato.Text = "barraStato";
            // 
            // lblStato
            // 
            this.lblStato.Name = "lblStato";
            this.lblStato.Size = new System.Drawing.Size(0, 17);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox1.Image = global::SuperSpia.Properties.Resources.detective_512;
            this.pictureBox1.Location = new System.Drawing.Point(0, 24);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(395, 526);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.labelNoi);
            this.panel1.Controls.Add(this.lblRiepilogo);
            this.panel1.Controls.Add(this.labelLicenseInfo1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(395, 24);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(605, 526);
            this.panel1.TabIndex = 6;
            // 
            // labelNoi
            // 
            this.labelNoi.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelNoi.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.labelNoi.Location = new System.Drawing.Point(0, 0);
            this.labelNoi.Name = "labelNoi";
            this.labelNoi.Size = new System.Drawing.Size(605, 365);
            this.labelNoi.TabIndex = 6;
            this.labelNoi.Text = "label1";
            this.labelNoi.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblRiepilogo
            // 
            this.lblRiepilogo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblRiepilogo.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.lblRiepilogo.Location = new System.Drawing.Point(0, 365);
            this.lblRiepilogo.Name = "lblRiepilogo";
            this.lblRiepilogo.Size = new System.Drawing.Size(605, 101);
            this.lblRiepilogo.TabIndex = 5;
            this.lblRiepilogo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelLicenseInfo1
            // 
            this.labelLicenseInfo1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelLicenseInfo1.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold);
            this.labelLicenseInfo1.ForeColor = System.Drawing.Color.DarkRed;
            this.labelLicenseInfo1.Location = new System.Drawing.Point(0, 466);
            this.labelLicenseInfo1.Name = "labelLicenseInfo1";
            this.labelLicenseInfo1.Size = new System.Drawing.Size(605, 60);
            this.labelLicenseInfo1.TabIndex = 4;
            this.labelLicenseInfo1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 572);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.barraStato);
            this.Controls.Add(this.menuPrincipale);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuPrincipale;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SuperSpia 1.5";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.menuPrincipale.ResumeLayout(false);
            this.menuPrincipale.PerformLayout();
            this.barraStato.ResumeLayout(false);
            this.barraStato.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
