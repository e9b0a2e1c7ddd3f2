/*
 * Checks how the plug-in wraps the host's commands. After Host.Start, ribbon and application menu
 * commands carry RevitRibbonHookHandler, including items added later, while the add-in's own
 * buttons keep theirs and nothing is wrapped after shutdown. The other tests click those commands
 * and use RibbonGenericHandler.CommandRun to see whether the host's command ran and which plug-in
 * flags were set while it ran, also when the host throws. Each test starts from Host.Start, which
 * resets the server.
 */
using System.Collections.Generic;
using Autodesk.Windows;
using DS;
using DS.Tests;
using PWIntegratorNet;
using UIFramework;
using Xunit;

namespace PWRevitIntegr.Tests
{
    [Collection("server")]
    public class HookTests
    {
        [Fact]
        public void HostItemsCarryTheHookAlsoWhenAddedLaterAndInTheMenuWhenItOpens()
        {
            Host.Start();
            Assert.IsType<RevitRibbonHookHandler>(Host.Open.CommandHandler);
            Assert.IsType<RevitRibbonHookHandler>(Host.Wall.CommandHandler);

            // A button in a panel of a tab added after startup is wrapped as soon as the tab is
            // added, and so is one in a panel added to that tab afterwards.
            RibbonButton oLater = new RibbonButton { Id = "ID_LATER", CommandHandler = new RibbonGenericHandler() };
            RvtRibbonTab oTab = new RvtRibbonTab();
            RvtRibbonPanel oPanel = new RvtRibbonPanel();
            oPanel.Source.Items.Add(oLater);
            oTab.Panels.Add(oPanel);
            ComponentManager.Ribbon.Tabs.Add(oTab);
            Assert.IsType<RevitRibbonHookHandler>(oLater.CommandHandler);
            RibbonButton oInPanel = new RibbonButton { Id = "ID_PANEL", CommandHandler = new RibbonGenericHandler() };
            RvtRibbonPanel oPanel2 = new RvtRibbonPanel();
            oPanel2.Source.Items.Add(oInPanel);
            oTab.Panels.Add(oPanel2);
            Assert.IsType<RevitRibbonHookHandler>(oInPanel.CommandHandler);
            // add-in buttons keep their own handler
            Assert.IsType<RevitCustomCMDHandler>(Host.Button(Constants.LSID_RibbonBtnHelp).CommandHandler);

            // Menu items are wrapped only when the application menu opens, not at startup.
            Assert.IsType<RibbonGenericHandler>(Host.MenuOpen.CommandHandler);
            ComponentManager.ApplicationMenu.Open();
            Assert.IsType<RevitRibbonHookHandler>(Host.MenuOpen.CommandHandler);
            Assert.IsType<RevitRibbonHookHandler>(Host.Recent.CommandHandler);

            // After OnShutdown, an item added to the menu stays unwrapped even when the menu
            // opens.
            Host.Plugin.OnShutdown(Host.App);
            RibbonButton oMenuLater = new RibbonButton { Id = "ID_MENU_LATER", CommandHandler = new RibbonGenericHandler() };
            ComponentManager.ApplicationMenu.Items.Add(oMenuLater);
            ComponentManager.ApplicationMenu.Open();
            Assert.IsType<RibbonGenericHandler>(oMenuLater.CommandHandler);
        }

        [Fact]
        public void HostOpenRunsThePluginsOpenUnlessIntegrationIsOff()
        {
            Host.Start();
            Server.Put("dms00001\\a.rvt", "model");
            // With integration off, the click falls through to the host's own open command.
            DocStorage.Instance.IntegrationEnabled = false;
            Host.Open.Click();
            Assert.Equal(new[] { Constants.HostOpenCommandId }, Host.CommandsRun);

            DocStorage.Instance.IntegrationEnabled = true;
            // With integration on, the first console answer picks the server document, which opens
            // writable in the host without the host's command running.
            Server.Input("dms00001\\a.rvt", "disk");
            Host.Open.Click();
            Assert.Equal(Server.Drive + "\\dms00001\\a.rvt", Host.App.ActiveUIDocument.Document.PathName);
            Assert.False(Utils.GetActiveDsDocument().IsReadOnly);
            Assert.True(Utils.GetActiveDsDocument().IsOpenInRevit);
            Assert.Single(Host.CommandsRun);

            bool bFromDisk = false;
            // The probe reads OpenFromDiskOrRecentListStarted at the moment the host's command
            // runs; it is true then, and CommandInProgress is false afterwards.
            System.Action<string> probe = id => bFromDisk = Host.Plugin.OpenFromDiskOrRecentListStarted;
            RibbonGenericHandler.CommandRun += probe;
            ComponentManager.ApplicationMenu.Open();
            Host.MenuOpen.Click();
            RibbonGenericHandler.CommandRun -= probe;
            Assert.Equal(2, Host.CommandsRun.Count);
            Assert.True(bFromDisk);
            Assert.False(Host.Plugin.CommandInProgress);

            // a failing open leaves the hooked commands enabled
            Server.Input("disk", "disk");
            // The host's exception reaches the test from both clicks, and both flags still end
            // false.
            Host.ClickWhileTheHostThrows(Host.Open.Click);
            Host.ClickWhileTheHostThrows(Host.MenuOpen.Click);
            Assert.False(Host.Plugin.CommandInProgress || Host.Plugin.OpenFromDiskOrRecentListStarted);
        }

        [Fact]
        public void RecentFileRunsTheHostsOpenWithTheFlagsSet()
        {
            Host.Start();
            ComponentManager.ApplicationMenu.Open();
            List<string> during = new List<string>();
            // The probe captures both flags, and whether Wall is enabled, while the host's
            // recent-file command runs. Both flags are set and Wall is disabled during the run,
            // and all are restored afterwards.
            System.Action<string> probe = id => during.Add(Host.Plugin.CommandInProgress + " " + Host.Plugin.OpenFromDiskOrRecentListStarted + " " + Host.Wall.IsEnabled);
            RibbonGenericHandler.CommandRun += probe;
            try
            {
                Host.Recent.Click();
            }
            finally
            {
                RibbonGenericHandler.CommandRun -= probe;
            }
            Assert.Equal(new[] { "ID_FILE_MRU_FIRST" }, Host.CommandsRun);
            Assert.Equal(new[] { "True True False" }, during);
            Assert.False(Host.Plugin.CommandInProgress || Host.Plugin.OpenFromDiskOrRecentListStarted);
            Assert.True(Host.Wall.IsEnabled);

            // A throwing host command restores them the same way.
            Host.ClickWhileTheHostThrows(Host.Recent.Click);
            Assert.False(Host.Plugin.CommandInProgress || Host.Plugin.OpenFromDiskOrRecentListStarted);
            Assert.True(Host.Wall.IsEnabled);
        }

        [Fact]
        public void ExplorerOpensTheDocumentInTheHost()
        {
            Host.Start();
            Server.Put("dms00001\\a.rvt", "model");
            // A document opened from the explorer with the flag true opens read-only in the host.
            PWProvider.OpenFromExplorer("dms00001\\a.rvt", true);
            Assert.Equal(Server.Drive + "\\dms00001\\a.rvt", Host.App.ActiveUIDocument.Document.PathName);
            Assert.True(Utils.GetActiveDsDocument().IsReadOnly);
        }

        [Fact]
        public void LockNotificationsShowInTheNotificationWindow()
        {
            Host.Start();
            // Lock notifications reach the plug-in's own NotificationWindow with the caption
            // Notification.
            Logger.WriteLockUnlockNotification("Model.rvt is unlocked", NotificationPriority.normal);
            Assert.Equal(new[] { "Notification: Model.rvt is unlocked" }, Host.Plugin.NotificationWindow.Notifications);
        }
    }
}
