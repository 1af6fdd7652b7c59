namespace SatBrivaDor
{
    partial class Configuration
    {
        private System.ComponentModel.IContainer components = null;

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
            this.labelTipoEquipamento = new System.Windows.Forms.Label();
            this.textBoxTipoEquipamento = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // labelTipoEquipamento
            // 
            this.labelTipoEquipamento.AutoSize = true;
            this.labelTipoEquipamento.Location = new System.Drawing.Point(12, 15);
            this.labelTipoEquipamento.Name = "labelTipoEquipamento";
            this.labelTipoEquipamento.Text = "Tipo do equipamento SAT:";
            // 
            // textBoxTipoEquipamento
            // 
            this.textBoxTipoEquipamento.Location = new System.Drawing.Point(15, 35);
            this.textBoxTipoEquipamento.Name = "textBoxTipoEquipamento";
            this.textBoxTipoEquipamento.ReadOnly = true;
            this.textBoxTipoEquipamento.Size = new System.Drawing.Size(250, 20);
            // 
            // Configuration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(280, 70);
            this.Controls.Add(this.labelTipoEquipamento);
            this.Controls.Add(this.textBoxTipoEquipamento);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Configuration";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Informações";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelTipoEquipamento;
        private System.Windows.Forms.TextBox textBoxTipoEquipamento;
    }
}
