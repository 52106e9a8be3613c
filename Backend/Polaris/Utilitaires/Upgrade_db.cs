/*
 * A confirmation dialog for upgrading the database management system from the current version to
 * the target version, both read from SGBDM.ListeConnexions. The constructor builds the warning
 * text, choosing a short or a long duration message by comparing the two versions. When the form
 * loads, it closes itself with a message if no upgrade is needed or the server's host is not this
 * machine. OK starts upgrade_db.exe from the application's base directory and closes the dialog,
 * and Cancel only closes it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using AvForm;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using VegaControl.Templates;
using System.IO;
using System.Diagnostics;
using LienSGBDM;
using NetworkLayer.Comm;
using LoadResources;

namespace Polaris.Utilitaires
{
    public class Upgrade_db : VForm
    {
        /// <summary>
        /// Disposed in Dispose only when it is non-null.
        /// </summary>
        private IContainer components;
        private VExplainations vExplainations1;
        private VButtonTemplate vButtonTemplateOK;
        private VButtonTemplate vButtonTemplateCancel;

        public Upgrade_db()
        {
            // Must run first because it creates vExplainations1; the resource text it assigns is
            // then replaced by the text built below.
            InitializeComponent();

            // The trailing line break puts the duration warning on its own line.
            vExplainations1.Text = LoadPack.StringFormat("Vous allez mettre à jour votre système de gestion de bases de données de la version {0} à la version {1}.", SGBDM.ListeConnexions.Version_Actuelle, SGBDM.ListeConnexions.Version_A_Avoir) + "\r\n"; 

            // Same major with a minor not above the target counts as short, e.g. 5.2 to 5.4. A
            // major change, e.g. 5.x to 6.0, gets the warning about several hours.
            if (SGBDM.ListeConnexions.Version_Actuelle.Major == SGBDM.ListeConnexions.Version_A_Avoir.Major
                && SGBDM.ListeConnexions.Version_Actuelle.Minor <= SGBDM.ListeConnexions.Version_A_Avoir.Minor)
            {
                vExplainations1.Text += LoadPack.Translate("Il s'agit d'une mise à jour mineure. Cette opération ne devrait durer que quelques minutes selon la vitesse de v0tre connexion internet.") + "\r\n"
                + LoadPack.Translate("Êtes-vous certain de vouloir lancer cette opération maintenant ?");
            }
            else
            {
                vExplainations1.Text += LoadPack.Translate("Cette opération est longue et peut durer plusieurs heures, Polaris sera inutilisable durant la mise à jour.") + "\r\n"
                + LoadPack.Translate("Êtes-vous certain de vouloir lancer cette opération maintenant ?");
            }
        }

        private void vButtonTemplateCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void vButtonTemplateOK_Click(object sender, EventArgs e)
        {
            Process.Start(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "upgrade_db.exe");
            Close();
        }

        /// <summary>
        /// Runs after the constructor, so the explanation text is already built even when the form
        /// closes here.
        /// </summary>
        private void Upgrade_db_Load(object sender, EventArgs e)
        {
            // Only an older local server keeps the dialog open. An equal or newer version reports
            // "up to date" and closes, and an older one on another host closes with a refusal.
            if (SGBDM.ListeConnexions.Version_Actuelle < SGBDM.ListeConnexions.Version_A_Avoir)
            {
                // The host check applies only when an upgrade is actually due.
                if (!VNWNetworks.IsLocalMachine(SGBDM.ListeConnexions.DbURL.Host))
                {
                    MessageBox.Show(WindowsManager.Manager.MainWindow, LoadPack.Translate("Vous ne pouvez pas mettre à jour le système de gestion de bases de données car il ne se trouve pas sur cette machine"), LoadPack.Translate("Mise à jour impossible"));
                    this.Close();
                    return;
                }
            }
            else
            {
                MessageBox.Show(WindowsManager.Manager.MainWindow, LoadPack.Translate("Votre système de gestion de bases de données est à jour."), LoadPack.Translate("Version à jour"));
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout stays suspended while controls are configured and added, and the Load handler
        /// that validates versions is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Upgrade_db));
            this.vExplainations1 = new VExplainations();
            this.vButtonTemplateOK = new VButtonTemplate();
            this.vButtonTemplateCancel = new VButtonTemplate();
            this.SuspendLayout();
            // 
            // vExplainations1
            // 
            this.vExplainations1.BackColor = SystemColors.Control;
            this.vExplainations1.ColorFix = true;
            this.vExplainations1.ForeColor = SystemColors.Highlight;
            this.vExplainations1.Image = null;
            this.vExplainations1.ImageAlign = ContentAlignment.TopLeft;
            this.vExplainations1.Location = new Point(12, 9);
            this.vExplainations1.Name = "vExplainations1";
            this.vExplainations1.Size = new Size(426, 56);
            this.vExplainations1.TabIndex = 0;
            this.vExplainations1.Text = resources.GetString("vExplainations1.Text");
            this.vExplainations1.TextAlign = ContentAlignment.MiddleLeft;
            this.vToolTip.SetToolTip(this.vExplainations1, "");
            // 
            // vButtonTemplateOK
            // 
            this.vButtonTemplateOK.ButtonTemplate = VButtonTemplateType.OK;
            this.vButtonTemplateOK.Location = new Point(282, 90);
            this.vButtonTemplateOK.Name = "vButtonTemplateOK";
            this.vButtonTemplateOK.TabIndex = 1;
            this.vToolTip.SetToolTip(this.vButtonTemplateOK, "");
            this.vButtonTemplateOK.UseVisualStyleBackColor = true;
            this.vButtonTemplateOK.Click += new EventHandler(this.vButtonTemplateOK_Click);
            // 
            // vButtonTemplateCancel
            // 
            this.vButtonTemplateCancel.ButtonTemplate = VButtonTemplateType.Cancel;
            this.vButtonTemplateCancel.Location = new Point(363, 90);
            this.vButtonTemplateCancel.Name = "vButtonTemplateCancel";
            this.vButtonTemplateCancel.TabIndex = 2;
            this.vToolTip.SetToolTip(this.vButtonTemplateCancel, "");
            this.vButtonTemplateCancel.UseVisualStyleBackColor = true;
            this.vButtonTemplateCancel.Click += new EventHandler(this.vButtonTemplateCancel_Click);
            // 
            // Upgrade_db
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(450, 125);
            this.Controls.Add(this.vButtonTemplateCancel);
            this.Controls.Add(this.vButtonTemplateOK);
            this.Controls.Add(this.vExplainations1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Upgrade_db";
            this.Text = "Mise à jour du système de gestion de bases de données";
            this.vToolTip.SetToolTip(this, "");
            this.Load += new EventHandler(this.Upgrade_db_Load);
            this.ResumeLayout(false);
        }
    }
}
