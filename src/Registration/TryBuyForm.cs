/*
 * Builds a fixed dialog that reports the trial state and offers Try and Buy. Each button's click
 * handler stores its choice in button and closes the form, and the caller reads it through Button
 * afterwards. Closing the window any other way leaves the stored value as it was, which is why
 * Clear sets it back to None before the dialog is shown again.
 */
namespace Registration
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class TryBuyForm : Form
    {
        private Buttons button;
        private Label messageLabel;
        private System.Windows.Forms.Button tryButton;
        private System.Windows.Forms.Button buyButton;

        public TryBuyForm(string programName, int trialPeriodInDays, int softwareUseTimeInDays, RegistrationCore.RegistrationStates state)
        {
            this.messageLabel = new Label();
            this.messageLabel.Location = new Point(12, 12);
            this.messageLabel.Size = new Size(296, 48);
            this.messageLabel.Text = programName + "\n";
            // Only the not-expired state shows days used, e.g. "LCDModuleLibrary\nTrial: 0 of 14
            // days used."; every other state is worded as expired.
            if (state == RegistrationCore.RegistrationStates.UnregisteredTrialNotExpired)
            {
                this.messageLabel.Text += "Trial: " + softwareUseTimeInDays + " of " + trialPeriodInDays + " days used.";
            }
            else
            {
                this.messageLabel.Text += "The trial period of " + trialPeriodInDays + " days has expired.";
            }
            this.tryButton = new System.Windows.Forms.Button();
            this.tryButton.Location = new Point(152, 68);
            this.tryButton.Text = "Try";
            // Try stays disabled in every state but UnregisteredTrialNotExpired, so after expiry
            // only Buy or closing the window can end the dialog.
            this.tryButton.Enabled = state == RegistrationCore.RegistrationStates.UnregisteredTrialNotExpired;
            this.tryButton.Click += new EventHandler(this.tryButton_Click);
            this.buyButton = new System.Windows.Forms.Button();
            this.buyButton.Location = new Point(233, 68);
            this.buyButton.Text = "Buy";
            this.buyButton.Click += new EventHandler(this.buyButton_Click);
            this.ClientSize = new Size(320, 103);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.tryButton);
            this.Controls.Add(this.buyButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = programName;
        }

        public Buttons Button
        {
            get
            {
                return this.button;
            }
        }

        /// <summary>
        /// Resets the choice so a reused form does not report the previous answer when it is closed
        /// without a button.
        /// </summary>
        public void Clear()
        {
            this.button = Buttons.None;
        }

        private void tryButton_Click(object sender, EventArgs e)
        {
            this.button = Buttons.Try;
            this.Close();
        }

        private void buyButton_Click(object sender, EventArgs e)
        {
            this.button = Buttons.Buy;
            this.Close();
        }

        public enum Buttons
        {
            None,
            Try,
            Buy
        }
    }
}
