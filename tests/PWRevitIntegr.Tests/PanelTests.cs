/*
 * Tests drive the plugin's ribbon panel through a simulated host and a test server. Each test
 * starts the host, then opens server documents or clicks buttons. It then checks which buttons are
 * enabled or visible, what the server and local files hold, which message boxes appeared, what
 * settings were saved, or which host commands ran. The tests share the DocStorage.Instance
 * singleton, Configuration and Server, so several of them restore state before finishing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Windows;
using DS;
using DS.Tests;
using Xunit;

namespace PWRevitIntegr.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, which keeps tests that touch the
    /// shared server and singletons from overlapping.
    /// </summary>
    [Collection("server")]
    public class PanelTests
    {
        /// <summary>
        /// The order here fixes the order of the digits in the string Enabled returns.
        /// </summary>
        static readonly string[] Buttons = { Constants.LSID_RibbonBtnOpenLocalProject, Constants.LSID_RibbonBtnUpdateServerCopy,
            Constants.LSID_RibbonBtnReloadXref, Constants.LSID_RibbonBtnDocProp, Constants.LSID_RibbonBtnOpt, Constants.LSID_RibbonBtnHelp };

        private static string Enabled()
        {
            // Each button gives "1" if enabled and "0" if not, so "1 0 0 0 1 1" means that only
            // open local project, options and help are enabled.
            return string.Join(" ", Buttons.Select(b => Host.Button(b).IsEnabled ? "1" : "0"));
        }

        /// <summary>A server document opened in the host, checked out or read-only.</summary>
        private static DsDocument OpenInHost(string sServerPath, bool bReadOnly)
        {
            Server.Put(sServerPath, "content");
            DocStorage.Instance.IsConnected();
            // The application path joins the server drive, a backslash and the server path;
            // bReadOnly chooses between a checkout and a read-only copy.
            DsDocument oDoc = DocStorage.Instance.OpenDocumentByAppPath(Server.Drive + "\\" + sServerPath, DocType.Project, bReadOnly);
            Host.Plugin.OpenInHost(oDoc);
            return oDoc;
        }

        [Fact]
        public void ButtonsEnableAsTheirRulesSay()
        {
            Host.Start();
            // With no document open, only open local project, options and help are enabled.
            Assert.Equal("1 0 0 0 1 1", Enabled());
            Assert.True(Host.Button(Constants.LSID_RibbonBtnDisableIntegration).IsVisible);
            Assert.False(Host.Button(Constants.LSID_RibbonBtnEnableIntegration).IsVisible);

            OpenInHost("dms00001\\a.rvt", false);
            // A checked-out server document enables update server copy and document properties,
            // but reload xref stays off until the document has a link.
            Assert.Equal("1 1 0 1 1 1", Enabled());
            Host.App.ActiveUIDocument.Document.LinkPaths.Add(Server.Drive + "\\dms00001\\l.rvt");
            Assert.Equal("1 1 1 1 1 1", Enabled());
            DocStorage.Instance.IntegrationEnabled = false;
            // With integration off, only options and help stay enabled.
            Assert.Equal("0 0 0 0 1 1", Enabled());
            DocStorage.Instance.IntegrationEnabled = true;

            OpenInHost("dms00001\\b.rvt", true);
            // A read-only copy keeps update server copy off but still allows document properties.
            Assert.Equal("1 0 0 1 1 1", Enabled());
            Host.App.OpenAndActivateDocument("/local/c.rvt");
            // Activating a local file that is not on the server gives the same state as no
            // document.
            Assert.Equal("1 0 0 0 1 1", Enabled());
        }

        [Fact]
        public void IntegrationButtonsSwitchIt()
        {
            Host.Start();
            // Each integration button flips the flag and swaps which of the two buttons is
            // visible.
            Host.Button(Constants.LSID_RibbonBtnDisableIntegration).Click();
            Assert.False(DocStorage.Instance.IntegrationEnabled);
            Assert.True(Host.Button(Constants.LSID_RibbonBtnEnableIntegration).IsVisible);
            Assert.False(Host.Button(Constants.LSID_RibbonBtnDisableIntegration).IsVisible);
            Host.Button(Constants.LSID_RibbonBtnEnableIntegration).Click();
            Assert.True(DocStorage.Instance.IntegrationEnabled);
            Assert.False(Host.Button(Constants.LSID_RibbonBtnEnableIntegration).IsVisible);
        }

        [Fact]
        public void UpdateServerCopyReloadLinksAndProperties()
        {
            Host.Start();
            DsDocument oLink = OpenInHost("dms00001\\l.rvt", true);
            DsDocument oDoc = OpenInHost("dms00001\\a.rvt", false);
            Host.App.ActiveUIDocument.Document.LinkPaths.Add(oLink.AppFilePath);

            // Editing the local copy and then updating puts the new content on the server, and the
            // document stays checked out to the test user.
            File.WriteAllText(oDoc.AppFilePath, "edited");
            Host.Button(Constants.LSID_RibbonBtnUpdateServerCopy).Click();
            Assert.Equal("edited", Server.Read("dms00001\\a.rvt"));
            Assert.Equal("tester", Server.Doc("dms00001\\a.rvt").OutTo);

            Server.Put("dms00001\\l.rvt", "new link");
            Host.Button(Constants.LSID_RibbonBtnReloadXref).Click();
            Assert.Equal("new link", File.ReadAllText(oLink.AppFilePath));

            // MessageBoxes records the text of each box; Texts[1] is the second box shown, from
            // the help button.
            using (MessageBoxes boxes = new MessageBoxes())
            {
                Host.Button(Constants.LSID_RibbonBtnDocProp).Click();
                Assert.Equal(new[] { DocStorage.Instance.GetDocumentMoniker(oDoc.DocumentODMAID) + Environment.NewLine + "Checked out to you" }, boxes.Texts);
                Host.Button(Constants.LSID_RibbonBtnHelp).Click();
                Assert.Equal("The help file PWExplorer.chm was not found.", boxes.Texts[1]);
            }
        }

        [Fact]
        public void OptionsAreSavedAndApplied()
        {
            Host.Start();
            string sSaved = File.ReadAllText(Configuration.SettingsFilePath);
            // The options dialog blocks the Click call, so this timer fills in the form and
            // presses OK while the dialog is open. The value 7 entered becomes 7000 in
            // Configuration.
            Timer oTimer = new Timer { Interval = 50 };
            oTimer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.OfType<OptionsForm>().ToList())
                {
                    ((NumericUpDown)f.Controls.Find("PollingInterval", true)[0]).Value = 7;
                    ((ComboBox)f.Controls.Find("LowestAllowedNotifications", true)[0]).SelectedItem = "high";
                    ((Button)f.Controls.Find("OK", true)[0]).PerformClick();
                }
            };
            oTimer.Start();
            try
            {
                Host.Button(Constants.LSID_RibbonBtnOpt).Click();
                Assert.Equal(7000, Configuration.PollingInterval);
                Assert.Equal(NotificationPriority.high, Configuration.LowestAllowedNotifications);
                Assert.Contains("PollingInterval=7000", File.ReadAllText(Configuration.SettingsFilePath));
            }
            finally
            {
                // Restoring the settings file and reloading it gives later tests the original
                // configuration.
                oTimer.Dispose();
                File.WriteAllText(Configuration.SettingsFilePath, sSaved);
                Configuration.Load();
            }
        }

        [Fact]
        public void OpenLocalProjectRunsTheHostsOpenWithTheButtonDisabled()
        {
            Host.Start();
            RibbonCommandItem oButton = Host.Button(Constants.LSID_RibbonBtnOpenLocalProject);
            string sDuring = null;
            // The probe records the button state and the started flag at the moment the host
            // command runs.
            Action<string> probe = id => sDuring = oButton.IsEnabled + " " + Host.Plugin.OpenFromDiskOrRecentListStarted;
            UIFramework.RibbonGenericHandler.CommandRun += probe;
            try
            {
                oButton.Click();
            }
            finally
            {
                UIFramework.RibbonGenericHandler.CommandRun -= probe;
            }
            Assert.Equal(new[] { Constants.HostOpenCommandId }, Host.CommandsRun);
            // While the host's open command ran, the button was disabled and the flag set;
            // afterwards the button is enabled again.
            Assert.Equal("False True", sDuring);
            Assert.True(oButton.IsEnabled);

            // Even when the host command throws, the button is re-enabled and the flag is cleared.
            Host.ClickWhileTheHostThrows(oButton.Click);
            Assert.True(oButton.IsEnabled);
            Assert.False(Host.Plugin.OpenFromDiskOrRecentListStarted);
        }
    }
}
