/*
 * Builds in code a dialog for three Configuration settings: the polling interval in whole seconds,
 * the lowest notification level chosen from the NotificationPriority names, and the lock/unlock
 * notification flag. The constructor copies the current values into the controls. Configuration
 * changes only when the caller calls Apply after an OK, and saving is left to the caller.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using DS;

namespace PWRevitIntegr
{
    /// <summary>
    /// The options dialog: the storage's polling interval and notification settings.
    /// </summary>
    public class OptionsForm : Form
    {
        #region members
        /// <summary>
        /// Seconds, from 1 to 3600; Apply turns them into milliseconds.
        /// </summary>
        private NumericUpDown m_oPollingInterval = new NumericUpDown { Name = "PollingInterval", Minimum = 1, Maximum = 3600 };
        private ComboBox m_oLowestNotifications = new ComboBox { Name = "LowestAllowedNotifications", DropDownStyle = ComboBoxStyle.DropDownList };
        private CheckBox m_oNotifyLockUnlock = new CheckBox { Name = "NotifyLockUnlock", AutoSize = true };
        #endregion

        public OptionsForm(ResourceSet lResources)
        {
            Text = lResources.GetString(Constants.LSID_RibbonBtnOpt);
            // Milliseconds become whole seconds, truncated and raised to at least 1 to meet
            // Minimum: 30000 shows 30, 1500 shows 1 and 400 shows 1. A stored value above 3600000
            // makes the Value setter throw.
            m_oPollingInterval.Value = Math.Max(1, Configuration.PollingInterval / 1000);
            m_oLowestNotifications.Items.AddRange(Enum.GetNames(typeof(NotificationPriority)));
            // Selecting by name works because the items are the same enum names, and Apply parses
            // the selected name back.
            m_oLowestNotifications.SelectedItem = Configuration.LowestAllowedNotifications.ToString();
            m_oNotifyLockUnlock.Text = lResources.GetString("LSID_OptNotifyLockUnlock");
            m_oNotifyLockUnlock.Checked = Configuration.NotifyLockUnlock;
            Button oOK = new Button { Name = "OK", Text = lResources.GetString("LSID_OK"), DialogResult = DialogResult.OK };
            Button oCancel = new Button { Name = "Cancel", Text = lResources.GetString("LSID_Cancel"), DialogResult = DialogResult.Cancel };
            AcceptButton = oOK;
            CancelButton = oCancel;
            FlowLayoutPanel oLayout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true };
            oLayout.Controls.AddRange(new Control[] {
                new Label { Text = lResources.GetString("LSID_OptPollingInterval"), AutoSize = true }, m_oPollingInterval,
                new Label { Text = lResources.GetString("LSID_OptLowestNotifications"), AutoSize = true }, m_oLowestNotifications,
                m_oNotifyLockUnlock, oOK, oCancel });
            Controls.Add(oLayout);
            AutoSize = true;
        }

        /// <summary>
        /// Puts the values chosen into Configuration.
        /// </summary>
        public void Apply()
        {
            // Whole seconds back to milliseconds: 30 gives 30000, and a loaded 1500 ms, shown as
            // 1, is stored as 1000.
            Configuration.PollingInterval = (int)m_oPollingInterval.Value * 1000;
            Configuration.LowestAllowedNotifications = (NotificationPriority)Enum.Parse(typeof(NotificationPriority), (string)m_oLowestNotifications.SelectedItem);
            Configuration.NotifyLockUnlock = m_oNotifyLockUnlock.Checked;
        }
    }
}
