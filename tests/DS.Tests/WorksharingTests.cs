/*
 * Exercises worksharing on the server. It covers a central file with its permission documents and
 * the result HandleBeforeDatFilesModified gives when the host is about to change a permission
 * file. It also covers polling that reports another user's lock and new version, the name length a
 * workshared file may have, and opening a link through a local copy's central file. OpenCentral
 * builds the central file first, so most tests start with it checked out to tester and its
 * permission documents on the server. Server.State edits the state file to play another user's
 * checkout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DS;
using PWIntegratorNet;
using Xunit;

namespace DS.Tests
{
    [Collection("server")]
    public class WorksharingTests
    {
        static readonly string Central = Server.Drive + "\\dms00001\\Model.rvt";
        /// <summary>
        /// This is the local path of a permission file as the host sees it; on the server it is the
        /// document dms00001\Model_eperm.dat.
        /// </summary>
        static readonly string Perm = Server.Drive + "\\dms00001\\Model_backup\\eperm.dat";

        /// <summary>A central file on the server with its permission documents, opened as the host opens it.</summary>
        private static DsDocument OpenCentral(DocStorage ds)
        {
            Server.Put("dms00001\\Model.rvt", "central");
            DsDocument oCF = null;
            // The first preparation reports Fail but still hands back the document, whose
            // permission documents are then created and left checked in. After a close and a fresh
            // Initialize, the second preparation finds them and succeeds.
            Assert.Equal(ErrStatus.Fail, ds.PrepareCentralFileForOpening(Central, ref oCF, true));
            Assert.True(oCF.InitializePermissionDocuments(true));
            Assert.Equal("", Server.Doc("dms00001\\Model_eperm.dat").OutTo);
            oCF.Close();
            ds.Uninitialize();
            ds.Initialize();

            Assert.Equal(ErrStatus.OK, ds.PrepareCentralFileForOpening(Central, ref oCF, true));
            return oCF;
        }

        [Fact]
        public void PrepareCentralFileOpensItsPermissionDocuments()
        {
            DocStorage ds = Server.Reset();
            DsDocument oCF = OpenCentral(ds);
            Assert.False(oCF.IsReadOnly);
            Assert.Equal("tester", Server.Doc("dms00001\\Model.rvt").OutTo);
            // There is one permission document per name in PermissionFiles.Names; the first is
            // checked to be read-only and present on disk at Perm.
            Assert.Equal(PermissionFiles.Names.Length, oCF.PermissionDocs.Count);
            DsDocument oPerm = (DsDocument)oCF.PermissionDocs[0];
            Assert.True(oPerm.IsReadOnly);
            Assert.Equal(Perm.Replace('\\', '/'), oPerm.AppFilePath.Replace('\\', '/'));
            Assert.True(File.Exists(oPerm.AppFilePath));
            oCF.Close();
        }

        [Fact]
        public void HandleBeforeDatFilesModifiedGivesEachResult()
        {
            DocStorage ds = Server.Reset();
            // Before any central file is open, the call allows the change and ignores the close.
            Assert.Equal(PermResult.AllowOpenIgnoreClose, ds.HandleBeforeDatFilesModified(Perm));
            DsDocument oCF = OpenCentral(ds);
            Configuration.PermissionIdleInterval = 300;
            try
            {
                // A path that is not on the mapped drive gets the same result.
                Assert.Equal(PermResult.AllowOpenIgnoreClose, ds.HandleBeforeDatFilesModified("/local/Model_backup/eperm.dat"));
                using (MessageBoxes boxes = new MessageBoxes())
                {
                    // While the central file is open in the host, a read-only central denies the
                    // change with a message, and a writable one allows it and asks to be told of
                    // the close.
                    oCF.IsOpenInRevit = true;
                    oCF.IsReadOnly = true;
                    Assert.Equal(PermResult.DenyOpen, ds.HandleBeforeDatFilesModified(Perm));
                    oCF.IsReadOnly = false;
                    Assert.Equal(PermResult.AllowOpenNotifyClose, ds.HandleBeforeDatFilesModified(Perm));

                    oCF.IsOpenInRevit = false;
                    // The error time is zeroed before calls that are expected to fail on a
                    // checkout, and the central's OutTo is set to other and back through the state
                    // file.
                    oCF.LastPermissionFileCheckoutErrorTime = 0;
                    Server.State(st => st.Documents.Find(d => d.Path == "dms00001\\Model.rvt").OutTo = "other");
                    Assert.Equal(PermResult.DenyOpen, ds.HandleBeforeDatFilesModified(Perm));
                    Server.State(st => st.Documents.Find(d => d.Path == "dms00001\\Model.rvt").OutTo = "");
                    Assert.Equal(new[] { "The central file Model.rvt is open read-only, so its permissions cannot be changed.",
                                         "The central file Model.rvt cannot be updated on the server, so its permissions cannot be changed." }, boxes.Texts);
                }

                // With the central writable and checked out to tester, the change is allowed, the
                // permission document is checked out to tester and a check-in thread starts; a
                // repeat call while it runs gives the same result.
                Assert.Equal(PermResult.AllowOpenNotifyClose, ds.HandleBeforeDatFilesModified(Perm));
                Assert.True(oCF.PermissionsCheckinThreadStarted);
                Assert.Equal("tester", Server.Doc("dms00001\\Model_eperm.dat").OutTo);
                Assert.Equal(PermResult.AllowOpenNotifyClose, ds.HandleBeforeDatFilesModified(Perm));
                File.WriteAllText(Perm, "permissions");
                // Writing the local file ends the thread within five seconds. The server then
                // holds the written text as version 3, and the document is no longer out.
                Assert.True(Server.Within(() => !oCF.PermissionsCheckinThreadStarted));
                Assert.Equal("permissions", Server.Read("dms00001\\Model_eperm.dat"));
                // made, checked in when made, then the host's change
                Assert.Equal(3, Server.Doc("dms00001\\Model_eperm.dat").Version);
                Assert.Equal("", Server.Doc("dms00001\\Model_eperm.dat").OutTo);

                // When another user holds dperm, the change is denied with a message naming that
                // user, and eperm is not left checked out to tester.
                Server.State(st => st.Documents.Find(d => d.Path == "dms00001\\Model_dperm.dat").OutTo = "other");
                using (MessageBoxes boxes = new MessageBoxes())
                {
                    oCF.LastPermissionFileCheckoutErrorTime = 0;
                    Assert.Equal(PermResult.DenyOpen, ds.HandleBeforeDatFilesModified(Perm));
                    Assert.Equal(new[] { "The permission files of " + Central + " cannot be checked out: other holds them." }, boxes.Texts);
                }
                Assert.Equal("", Server.Doc("dms00001\\Model_eperm.dat").OutTo);
            }
            finally
            {
                oCF.Close();
                Configuration.Load();
            }
        }

        [Fact]
        public void PollingSeesAnotherUsersLockAndNewVersion()
        {
            DocStorage ds = Server.Reset();
            DsDocument oCF = OpenCentral(ds);
            DsDocument oLocal = ds.CreateDSDocument(DocType.LocalCopy);
            oLocal.CentralFile = oCF;
            List<string> events = new List<string>();
            // Handlers add under a lock because the events arrive while the test thread sleeps in
            // Server.Within. Each entry records whether the local copy tied to the central was the
            // one passed.
            DocStorage.WorksharedFileChangedEventHandler changed = (d, local) => { lock (events) events.Add("changed " + (local == oLocal)); };
            DocStorage.WorksharedFileLockedEventHandler locked = (d, local, bLocked) => { lock (events) events.Add("locked " + bLocked + " " + (local == oLocal)); };
            ds.WorksharedFileChanged += changed;
            ds.WorksharedFileLocked += locked;
            NotificationWindow w = new NotificationWindow();
            Logger.SetNotificationWindow(w);
            try
            {
                Assert.Equal(ErrStatus.OK, oCF.CheckIn(false, false, false, false));
                // The central is checked in first so the other user can check it out. A 50 ms
                // polling interval, pushed to every open document, lets changes show within
                // Server.Within's five seconds.
                Configuration.PollingInterval = 50;
                ds.UpdatePollingIntevalsForAllDocuments();

                PWProvider other = Server.OtherUser();
                bool bReadOnly = false, bCancelled = false;
                // Another user's read-write open locks the central, and its check-in unlocks it
                // and adds a version. That gives exactly three events and two notifications.
                string sOtherCopy = other.OpenDocumentReadWrite(oCF.DocumentODMAID, ref bReadOnly, true, ref bCancelled, false);
                Assert.True(Server.Within(() => events.Contains("locked True True")));
                File.WriteAllText(sOtherCopy, "synchronized");
                Assert.True(other.CheckInDocument(sOtherCopy, false));
                Assert.True(Server.Within(() => events.Contains("locked False True") && events.Contains("changed True")));
                Assert.Equal(3, events.Count);
                Assert.Equal(new[] { "Notification: Model.rvt is locked by other", "Notification: Model.rvt is unlocked" }, w.Shown);
            }
            finally
            {
                // The finally block closes the central, removes the handlers and restores the
                // window and configuration, since DocStorage.Instance outlives the test.
                oCF.Close();
                ds.WorksharedFileChanged -= changed;
                ds.WorksharedFileLocked -= locked;
                Logger.SetNotificationWindow(null);
                Configuration.Load();
            }
        }

        [Fact]
        public void WorksharedNamesLeaveRoomForThePermissionFiles()
        {
            DocStorage ds = Server.Reset();
            // 86 characters plus .rvt make 90, one over the limit of 89. The first console answer
            // is refused with a message and the second is saved; dropping one character gives 89,
            // which passes.
            string sLong = new string('m', 86) + ".rvt";
            Server.Input("dms00002\\" + sLong, "dms00002\\short.rvt");
            DsDocument oDoc = null;
            using (MessageBoxes boxes = new MessageBoxes())
            {
                Assert.Equal(ErrStatus.OK, ds.SaveAsDialog(ref oDoc, "", true, "Save", "Project Files (*.rvt)"));
                Assert.Equal(new[] { "The name of a workshared file may have at most 89 characters." }, boxes.Texts);
            }
            Assert.True(ds.CheckWorksharedFileNameLength(sLong.Substring(1)));
            // Only the short name reached the server.
            Assert.Equal(new[] { "dms00002\\short.rvt" }, Server.State().Documents.ConvertAll(d => d.Path));
        }

        [Fact]
        public void OpenLinkFromALocalCopyGoesThroughTheCentralFile()
        {
            DocStorage ds = Server.Reset();
            Server.Put("dms00001\\Model.rvt", "central");
            Server.Put("dms00001\\l.rvt", "link");
            Assert.True(ds.IsConnected());
            DsDocument oCF = ds.OpenDocumentByAppPath(Central, DocType.Project, true);
            // The master now references l.rvt under element ID 7.
            Server.Link("dms00001\\Model.rvt", "dms00001\\l.rvt", 7);
            DsDocument oLocal = ds.CreateDSDocument(DocType.LocalCopy);
            oLocal.CentralFile = oCF;
            DsDocument oLink = null;
            // Asked with element ID 9, which the master does not reference, OpenLink returns
            // OpenFromDisk; with 7 it opens the link writable and checked out to tester.
            Assert.Equal(ErrStatus.OpenFromDisk, ds.OpenLink(oLocal, Server.Drive + "\\dms00001\\l.rvt", 9, true, ref oLink));
            Assert.Equal(ErrStatus.OK, ds.OpenLink(oLocal, Server.Drive + "\\dms00001\\l.rvt", 7, false, ref oLink));
            Assert.False(oLink.IsReadOnly);
            Assert.Equal("tester", Server.Doc("dms00001\\l.rvt").OutTo);
        }
    }
}
