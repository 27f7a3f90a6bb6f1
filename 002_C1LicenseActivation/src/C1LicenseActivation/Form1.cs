/*
 * Collects a name, company and serial number and checks them against the installed keys. On
 * activate or deactivate it posts them as form fields to a primary licence server URL, falling
 * back to a backup URL. Every outcome, including cancel, becomes the process exit code. The
 * matching resource message shows in the status label. The keys button opens a chooser that is
 * given the serial box itself.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows.Forms;

using C1LicenseActivation.Properties;

namespace C1LicenseActivation {
    // The activation window: the user's name, company and serial number, sent to the licence
    // server to activate or deactivate the serial number.
    public class Form1 : Form {
        // Required designer variable.
        private IContainer components = null;
        private PictureBox logoBox;
        private Label nameLabel;
        private TextBox nameBox;
        private Label companyLabel;
        private TextBox companyBox;
        private Label serialLabel;
        private TextBox serialBox;
        private Button keysButton;
        private Button activateButton;
        private Button deactivateButton;
        private Button cancelButton;
        private Label statusLabel;

        public Form1() {
            // This must run first, since the control fields stay null until InitializeComponent
            // creates them.
            InitializeComponent();
            // Installed keys that need it are activated automatically before the window opens.
            Activation.RunCheck();
        }

        // The serial number in the window.
        public String Key {
            get { return serialBox.Text; }
            set { serialBox.Text = value; }
        }

        private void keysButton_Click(Object sender, EventArgs e) {
            using (QueryKeys chooser = new QueryKeys(serialBox)) {
                chooser.ShowDialog(this);
            }
        }

        private void activateButton_Click(Object sender, EventArgs e) {
            Run(ActivationAction.Activate);
        }

        private void deactivateButton_Click(Object sender, EventArgs e) {
            Run(ActivationAction.Deactivate);
        }

        private void cancelButton_Click(Object sender, EventArgs e) {
            Environment.ExitCode = (int)ApplicationExitCode.Cancel;
            Close();
        }

        // Checks the fields, then asks the licence server; the message shows in the status line
        // and the result becomes the exit code.
        private void Run(ActivationAction action) {
            // The checks stop at the first failure, so a blank name is reported even when the
            // serial is blank too; whitespace-only fields count as empty.
            if (nameBox.Text.Trim().Length == 0 || companyBox.Text.Trim().Length == 0) {
                ShowResult(Resources.NameAndCompanyRequired, ApplicationExitCode.BadOrMissingParameters);
            } else if (Key.Trim().Length == 0) {
                ShowResult(Resources.SerialNumberRequired, ApplicationExitCode.BadOrMissingParameters);
            } else if (!QueryKeys.GetInstalledKeys().Any(k => k.StartsWith(Key.Trim(), StringComparison.OrdinalIgnoreCase))) {
                // Reached when no installed key starts with the trimmed serial, compared ignoring
                // case; a typed prefix is enough, so "ab1" passes when "AB12" is installed.
                ShowResult(Resources.SerialNumberNotInstalled, ApplicationExitCode.InvalidSerialNumber);
            } else {
                ApplicationExitCode result = Send(action);
                // The message is looked up by the result's enum name, so each code that Send
                // returns needs a resource string of that name; a missing one gives null and
                // blanks the status line.
                ShowResult(Resources.ResourceManager.GetString(result.ToString(), Resources.Culture), result);
            }
        }

        // Sends the request to the first server address and, where that cannot be reached, to the
        // second.
        private ApplicationExitCode Send(ActivationAction action) {
            NameValueCollection request = new NameValueCollection {
                { "action", action.ToString() },
                { "key", Key.Trim() },
                { "name", nameBox.Text.Trim() },
                { "company", companyBox.Text.Trim() },
            };
            bool activate = action == ActivationAction.Activate;
            // A success or any HTTP error answer returns at once. Only a WebException without an
            // HTTP response, such as an unreachable host, moves on to the backup URL. If both fail
            // that way the result is WininetError.
            foreach (String url in new[] { Settings.Default.PrimaryUrl, Settings.Default.BackupUrl }) {
                try {
                    using (WebClient client = new WebClient()) {
                        // The response body is ignored; any success status counts as done.
                        client.UploadValues(url, request);
                    }
                    return activate ? ApplicationExitCode.LicenseActivated : ApplicationExitCode.LicenseDeactivated;
                } catch (WebException ex) when (ex.Response is HttpWebResponse) {
                    // 403 is a refusal whose meaning depends on the action; any other HTTP error
                    // status is a server error and the backup is not tried.
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden) {
                        return activate ? ApplicationExitCode.ActivationDenied : ApplicationExitCode.FailedToDeactivate;
                    }
                    return ApplicationExitCode.ActivationServerError;
                } catch (WebException) {
                }
            }
            return ApplicationExitCode.WininetError;
        }

        private void ShowResult(String message, ApplicationExitCode code) {
            statusLabel.Text = message;
            // Each attempt overwrites the exit code, so the process exits with the last attempt's
            // result.
            Environment.ExitCode = (int)code;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(Boolean disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.logoBox = new System.Windows.Forms.PictureBox();
            this.nameLabel = new System.Windows.Forms.Label();
            this.nameBox = new System.Windows.Forms.TextBox();
            this.companyLabel = new System.Windows.Forms.Label();
            this.companyBox = new System.Windows.Forms.TextBox();
            this.serialLabel = new System.Windows.Forms.Label();
            this.serialBox = new System.Windows.Forms.TextBox();
            this.keysButton = new System.Windows.Forms.Button();
            this.activateButton = new System.Windows.Forms.Button();
            this.deactivateButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.statusLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.logoBox)).BeginInit();
            this.SuspendLayout();

            // 
            // logoBox
            // 
            this.logoBox.Image = global::C1LicenseActivation.Properties.Resources.C1_Logo;
            this.logoBox.Location = new System.Drawing.Point(12, 12);
            this.logoBox.Name = "logoBox";
            this.logoBox.Size = new System.Drawing.Size(120, 40);
            this.logoBox.TabStop = false;
            // 
            // nameLabel
            // 
            this.nameLabel.Location = new System.Drawing.Point(12, 68);
            this.nameLabel.Name = "nameLabel";
            this.nameLabel.Size = new System.Drawing.Size(90, 20);
            this.nameLabel.Text = "Name:";
            // 
            // nameBox
            // 
            this.nameBox.Location = new System.Drawing.Point(108, 65);
            this.nameBox.Name = "nameBox";
            this.nameBox.Size = new System.Drawing.Size(300, 20);
            this.nameBox.TabIndex = 0;
            // 
            // companyLabel
            // 
            this.companyLabel.Location = new System.Drawing.Point(12, 98);
            this.companyLabel.Name = "companyLabel";
            this.companyLabel.Size = new System.Drawing.Size(90, 20);
            this.companyLabel.Text = "Company:";
            // 
            // companyBox
            // 
            this.companyBox.Location = new System.Drawing.Point(108, 95);
            this.companyBox.Name = "companyBox";
            this.companyBox.Size = new System.Drawing.Size(300, 20);
            this.companyBox.TabIndex = 1;
            // 
            // serialLabel
            // 
            this.serialLabel.Location = new System.Drawing.Point(12, 128);
            this.serialLabel.Name = "serialLabel";
            this.serialLabel.Size = new System.Drawing.Size(90, 20);
            this.serialLabel.Text = "Serial number:";
            // 
            // serialBox
            // 
            this.serialBox.Location = new System.Drawing.Point(108, 125);
            this.serialBox.Name = "serialBox";
            this.serialBox.Size = new System.Drawing.Size(270, 20);
            this.serialBox.TabIndex = 2;
            // 
            // keysButton
            // 
            this.keysButton.Location = new System.Drawing.Point(382, 124);
            this.keysButton.Name = "keysButton";
            this.keysButton.Size = new System.Drawing.Size(26, 22);
            this.keysButton.TabIndex = 3;
            this.keysButton.Text = "...";
            this.keysButton.Click += new System.EventHandler(this.keysButton_Click);
            // 
            // activateButton
            // 
            this.activateButton.Location = new System.Drawing.Point(108, 160);
            this.activateButton.Name = "activateButton";
            this.activateButton.Size = new System.Drawing.Size(96, 26);
            this.activateButton.TabIndex = 4;
            this.activateButton.Text = global::C1LicenseActivation.Properties.Resources.CaptionActivate;
            this.activateButton.Click += new System.EventHandler(this.activateButton_Click);
            // 
            // deactivateButton
            // 
            this.deactivateButton.Location = new System.Drawing.Point(210, 160);
            this.deactivateButton.Name = "deactivateButton";
            this.deactivateButton.Size = new System.Drawing.Size(96, 26);
            this.deactivateButton.TabIndex = 5;
            this.deactivateButton.Text = global::C1LicenseActivation.Properties.Resources.CaptionDeactivate;
            this.deactivateButton.Click += new System.EventHandler(this.deactivateButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(312, 160);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(96, 26);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(12, 198);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(396, 40);
            // 
            // Form1
            // 
            this.AcceptButton = this.activateButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(420, 250);
            this.Controls.Add(this.logoBox);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.nameBox);
            this.Controls.Add(this.companyLabel);
            this.Controls.Add(this.companyBox);
            this.Controls.Add(this.serialLabel);
            this.Controls.Add(this.serialBox);
            this.Controls.Add(this.keysButton);
            this.Controls.Add(this.activateButton);
            this.Controls.Add(this.deactivateButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.statusLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "License Activation";
            ((System.ComponentModel.ISupportInitialize)(this.logoBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
