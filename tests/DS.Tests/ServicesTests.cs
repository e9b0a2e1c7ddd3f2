/*
 * Runs DocStorage's service calls against an empty server from Server.Reset. The tests cover
 * exporting and selecting folders, refreshing a local copy, temp paths and help, and the Logger's
 * log file and notification filter. Console answers and message boxes are scripted through
 * Server.Input and MessageBoxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DS;
using Xunit;

namespace DS.Tests
{
    [Collection("server")]
    public class ServicesTests
    {
        [Fact]
        public void ExportedFolderIsSelectedAndNamed()
        {
            DocStorage ds = Server.Reset();
            string sLocal = Path.Combine(Server.Root, "export");
            Directory.CreateDirectory(sLocal);
            File.WriteAllText(Path.Combine(sLocal, "sheet.dwg"), "sheet");
            Assert.True(ds.ExportFolder(sLocal, "Projects\\Tower"));

            string sFolderID = null;
            // There is one answer per SelectFolder call: the exported path gives OK, an empty line
            // gives Cancel, and "disk" gives OpenFromDisk.
            Server.Input("Projects\\Tower", "", "disk");
            Assert.Equal(ErrStatus.OK, ds.SelectFolder(ref sFolderID, "Local"));
            Assert.Equal("Projects\\Tower", ds.GetFolderPath(sFolderID));
            Assert.EndsWith("\\Documents\\Projects\\Tower\\", ds.GetFolderMoniker(sFolderID));
            Assert.Equal(ErrStatus.Cancel, ds.SelectFolder(ref sFolderID, "Local"));
            Assert.Equal(ErrStatus.OpenFromDisk, ds.SelectFolder(ref sFolderID, "Local"));

            Assert.True(ds.IsConnected());
            // The exported sheet is looked up under dms00001 on the mapped drive, and its moniker
            // carries the folder path that was given to ExportFolder.
            string sOdmaID = ds.GetDocumentODMAID(Server.Drive + "\\dms00001\\sheet.dwg");
            Assert.NotEqual("", sOdmaID);
            Assert.EndsWith("\\Documents\\Projects\\Tower\\sheet.dwg", ds.GetDocumentMoniker(sOdmaID));
        }

        [Fact]
        public void UpdateLocalCopyTakesTheServersContent()
        {
            DocStorage ds = Server.Reset();
            Server.Put("dms00001\\a.rvt", "old");
            Assert.True(ds.IsConnected());
            DsDocument oDoc = ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\a.rvt", DocType.Project, true);
            Server.Put("dms00001\\a.rvt", "new");
            Assert.True(ds.UpdateLocalCopyByAppPath(oDoc.AppFilePath));
            Assert.Equal("new", File.ReadAllText(oDoc.AppFilePath));
            // A path that belongs to no opened document yields false.
            Assert.False(ds.UpdateLocalCopyByAppPath("/local/a.rvt"));
        }

        [Fact]
        public void TempPathsAndHelp()
        {
            DocStorage ds = Server.Reset();
            Assert.True(Directory.Exists(ds.TempDirectory()));
            Assert.EndsWith(".rvt", ds.GetTempFilePath("/x/model.rvt"));
            Assert.Equal("", ds.GetTempFilePath(""));

            using (MessageBoxes boxes = new MessageBoxes())
            {
                ds.ShowHelp("Open");
                // The chm is looked up under help in PWINTEGRATOR_INSTALLPATH, which Server set to
                // Root/install; once the file exists, the second call adds no message.
                Assert.Equal(new[] { "The help file PWExplorer.chm was not found." }, boxes.Texts);
                Directory.CreateDirectory(Path.Combine(Server.Root, "install", "help"));
                File.WriteAllText(Path.Combine(Server.Root, "install", "help", "PWExplorer.chm"), "");
                ds.ShowHelp("Open");
                Assert.Single(boxes.Texts);
            }
        }

        [Fact]
        public void LoggerWritesToTheServerLogAndFiltersNotifications()
        {
            Server.Reset();
            Logger.WriteTrace("trace line");
            Logger.WriteWarning("warning line");
            Logger.WriteError("error line");
            string sLog = File.ReadAllText(Path.Combine(Server.DataSource, "pwintegrator.log"));
            // Each log line carries the user from PWINTEGRATOR_USER and a level, and WriteTrace is
            // written as LOG_INFO.
            Assert.Contains("tester LOG_INFO trace line", sLog);
            Assert.Contains("tester LOG_WARNING warning line", sLog);
            Assert.Contains("tester LOG_ERROR error line", sLog);

            NotificationWindow w = new NotificationWindow();
            Logger.SetNotificationWindow(w);
            try
            {
                // With normal as the lowest allowed priority, low is dropped and high is shown.
                // Lock notifications are dropped while NotifyLockUnlock is off. With unknown set,
                // even high is dropped, leaving exactly two entries.
                Configuration.LowestAllowedNotifications = NotificationPriority.normal;
                Logger.WriteNotification("low", NotificationPriority.low);
                Logger.WriteNotification("high", NotificationPriority.high);
                Configuration.NotifyLockUnlock = false;
                Logger.WriteLockUnlockNotification("locked", NotificationPriority.high);
                Configuration.NotifyLockUnlock = true;
                Logger.WriteLockUnlockNotification("unlocked", NotificationPriority.high);
                Configuration.LowestAllowedNotifications = NotificationPriority.unknown;
                Logger.WriteNotification("none", NotificationPriority.high);
                Assert.Equal(new[] { "Notification: high", "Notification: unlocked" }, w.Shown);
            }
            finally
            {
                // The window is detached and the configuration reloaded, so later tests get the
                // defaults back.
                Logger.SetNotificationWindow(null);
                Configuration.Load();
            }
        }
    }
}
