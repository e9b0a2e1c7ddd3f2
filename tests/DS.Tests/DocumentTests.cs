/*
 * Tests of DsDocument and DocStorage against the shared test Server, which each test resets and
 * fills with documents before it acts. The tests cover the dialogs for saving and printing, path
 * mapping between the work directory and the mapped drive, and opening and linking documents. They
 * also cover check-in, closing and deleting. Each test asserts both on the storage's own answers
 * and on the server's record of a document, such as its content, version and the user it is
 * checked out to.
 */
using System;
using System.IO;
using DS;
using PWIntegratorNet;
using Xunit;

namespace DS.Tests
{
    /// <summary>
    /// Sharing the "server" collection keeps xUnit from running these tests in parallel with the
    /// other tests of that collection, which reset and change the same Server.
    /// </summary>
    [Collection("server")]
    public class DocumentTests
    {
        [Fact]
        public void SaveAsMakesANewServerDocumentAfterNameAndExtensionChecks()
        {
            DocStorage ds = Server.Reset();
            // Three names are given in turn; the assertions expect the first two to be refused and
            // the third to become the new document.
            Server.Input("dms00002\\noext", "dms00002\\new.dwg", "dms00002\\new.rvt");
            DsDocument oDoc = null;
            using (MessageBoxes boxes = new MessageBoxes())
            {
                // The name without an extension gives the first message and the .dwg gives the
                // second, because the filter lists only .rvt and .rte. The .rvt is accepted, so
                // two boxes are shown in that order.
                Assert.Equal(ErrStatus.OK, ds.SaveAsDialog(ref oDoc, "/local/old.rvt", false, "Save", "Project Files (*.rvt);Template (*.rte)"));
                Assert.Equal(new[] { "The file name is not valid.", "The file type is not supported here." }, boxes.Texts);
            }
            Assert.True(oDoc.IsNew);
            Assert.Equal(new[] { "dms00002\\new.rvt" }, Server.State().Documents.ConvertAll(d => d.Path));
            // The server holds the new document at once, but no local file exists until the
            // application writes one.
            Assert.False(File.Exists(oDoc.AppFilePath));

            File.WriteAllText(oDoc.AppFilePath, "saved");
            // Check-in uploads what was written locally, so the server copy then reads "saved".
            Assert.Equal(ErrStatus.OK, oDoc.CheckIn(false, false, true, false));
            Assert.Equal("saved", Server.Read("dms00002\\new.rvt"));
        }

        [Fact]
        public void PrintDocumentGivesThePathOnTheDrive()
        {
            DocStorage ds = Server.Reset();
            Server.Input("dms00002\\plot.pdf");
            string sAppPath = "/local/plot.pdf";
            uint lFilterIndex = 0;
            // Both arguments are passed by ref. The call replaces the local path with the
            // document's path under the mapped drive, and it moves the filter index from 0 to 1.
            Assert.Equal(ErrStatus.OK, ds.PrintDocument(ref sAppPath, "PDF (*.pdf);All (*.*)", ref lFilterIndex));
            Assert.Equal(Server.Drive + "\\dms00002\\plot.pdf", sAppPath);
            Assert.Equal(1u, lFilterIndex);
        }

        [Fact]
        public void AppAndWorkDirPathsMapBothWays()
        {
            DocStorage ds = Server.Reset();
            Assert.True(ds.IsConnected());
            // Both forms share the part after the root, "\dms00001\a.rvt", so the mapping swaps
            // only the root.
            string sWork = Server.WorkDir + "\\dms00001\\a.rvt", sApp = Server.Drive + "\\dms00001\\a.rvt";
            Assert.Equal(sApp, ds.GetAppPath(sWork, DocType.Project));
            Assert.Equal(sWork, ds.GetWorkDirPath(sApp, DocType.Project));
            // A permission file maps differently: "Model_eperm.dat" in the work directory becomes
            // "Model_backup/eperm.dat" on the drive, and back again. Separators are normalised to
            // '/' before comparing because the result may mix them.
            string sPermApp = ds.GetAppPath(Server.WorkDir + "\\dms00001\\Model_eperm.dat", DocType.Permission);
            Assert.Equal(Server.Drive + "/dms00001/Model_backup/eperm.dat", sPermApp.Replace('\\', '/'));
            Assert.Equal(Server.WorkDir + "/dms00001/Model_eperm.dat", ds.GetWorkDirPath(sPermApp, DocType.Permission).Replace('\\', '/'));
        }

        [Fact]
        public void PrepareFileForOpeningChecksOutOrCopiesOut()
        {
            DocStorage ds = Server.Reset();
            Server.Put("dms00001\\a.rvt", "model");
            string sApp = Server.Drive + "\\dms00001\\a.rvt";
            Assert.Equal(ErrStatus.OK, ds.IsPWFile(sApp));
            // Only paths under the mapped drive count as server files; any other path is answered
            // with OpenFromDisk.
            Assert.Equal(ErrStatus.OpenFromDisk, ds.IsPWFile("/local/a.rvt"));
            DsDocument oDoc = null;
            Assert.Equal(ErrStatus.OpenFromDisk, ds.PrepareFileForOpening("/local/a.rvt", DocType.Project, ref oDoc, true, false, false));
            Assert.Equal(ErrStatus.OK, ds.PrepareFileForOpening(sApp, DocType.Project, ref oDoc, true, false, false));
            Assert.False(oDoc.IsReadOnly);
            Assert.Equal("tester", Server.Doc("dms00001\\a.rvt").OutTo);

            // The server is reset here because the checkout above still holds the document.
            ds = Server.Reset();
            Server.Put("dms00001\\a.rvt", "model");
            // With the fifth argument true, the document is opened read-only and is not checked
            // out, so OutTo stays empty.
            Assert.Equal(ErrStatus.OK, ds.PrepareFileForOpening(sApp, DocType.Project, ref oDoc, true, true, false));
            Assert.True(oDoc.IsReadOnly);
            Assert.Equal("", Server.Doc("dms00001\\a.rvt").OutTo);

            // held by another user, a silent checkout cannot be had
            ds = Server.Reset();
            Server.Put("dms00001\\a.rvt", "model");
            Server.State(st => st.Documents[0].OutTo = "other");
            // The first case succeeded with the same arguments, so Fail here comes only from the
            // other user's checkout.
            Assert.Equal(ErrStatus.Fail, ds.PrepareFileForOpening(sApp, DocType.Project, ref oDoc, true, false, false));
        }

        [Fact]
        public void OpenDocumentByAppPathAndOpenLink()
        {
            DocStorage ds = Server.Reset();
            Server.Put("dms00001\\m.rvt", "master");
            Server.Put("dms00001\\l.rvt", "link");
            Assert.True(ds.IsConnected());
            DsDocument oMaster = ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\m.rvt", DocType.Project, false);
            Assert.False(oMaster.IsReadOnly);
            Assert.Equal("tester", Server.Doc("dms00001\\m.rvt").OutTo);
            // A path with no server document gives null rather than an error.
            Assert.Null(ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\none.rvt", DocType.Project, true));

            Server.Link("dms00001\\m.rvt", "dms00001\\l.rvt", 7);
            DsDocument oLink = null;
            // The link was recorded with 7, so asking with 8 finds no such link and falls back to
            // OpenFromDisk.
            Assert.Equal(ErrStatus.OpenFromDisk, ds.OpenLink(oMaster, Server.Drive + "\\dms00001\\l.rvt", 8, true, ref oLink));
            Assert.Equal(ErrStatus.OK, ds.OpenLink(oMaster, Server.Drive + "\\dms00001\\l.rvt", 7, true, ref oLink));
            Assert.True(oLink.IsReadOnly);
            // The read-only link copy holds the server content of l.rvt.
            Assert.Equal("link", File.ReadAllText(oLink.AppFilePath));
        }

        [Fact]
        public void CloseAllChecksInAndCloseDocumentReleases()
        {
            DocStorage ds = Server.Reset();
            Server.Put("dms00001\\a.rvt", "old");
            Server.Put("dms00001\\b.rvt", "b");
            Assert.True(ds.IsConnected());
            DsDocument oA = ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\a.rvt", DocType.Project, false);
            DsDocument oB = ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\b.rvt", DocType.Project, false);
            // CloseDocument finds a document by its AppID, so B is given one first.
            oB.AppID = (IntPtr)5;
            ds.CloseDocument((IntPtr)5);
            Assert.True(oB.Disposed);
            Assert.Equal("", Server.Doc("dms00001\\b.rvt").OutTo);
            // Closing disposes B and releases its checkout, but the storage still lists it until
            // DeleteDocument removes it.
            ds.DeleteDocument(oB);
            Assert.Null(ds.GetDocumentByID(oB.DocID));

            File.WriteAllText(oA.AppFilePath, "new");
            ds.CloseAll();
            Assert.Equal("new", Server.Read("dms00001\\a.rvt"));
            // Closing all checks A in, so its edited local file becomes version 2 on the server
            // and the checkout is released.
            Assert.Equal(2, Server.Doc("dms00001\\a.rvt").Version);
            Assert.Equal("", Server.Doc("dms00001\\a.rvt").OutTo);
            Assert.Equal(0, ds.DocumentCount);
        }

        [Fact]
        public void CloseAllReportsAFailedCheckIn()
        {
            DocStorage ds = Server.Reset();
            Server.Put("dms00001\\a.rvt", "old");
            Assert.True(ds.IsConnected());
            DsDocument oA = ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\a.rvt", DocType.Project, false);
            // With its local file gone, A cannot be checked in. CloseAll reports this in a single
            // box that names the path.
            File.Delete(oA.AppFilePath);
            using (MessageBoxes boxes = new MessageBoxes())
            {
                ds.CloseAll();
                Assert.Equal(new[] { "The document " + oA.AppFilePath + " could not be checked in." }, boxes.Texts);
            }
        }

        [Fact]
        public void DeleteDocumentFromServerRemovesIt()
        {
            DocStorage ds = Server.Reset();
            Server.Put("dms00001\\a.rvt", "a");
            Assert.True(ds.IsConnected());
            DsDocument oA = ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\a.rvt", DocType.Project, false);
            ds.DeleteDocumentFromServer(oA);
            Assert.Empty(Server.State().Documents);
            Assert.Null(ds.GetDocumentByID(oA.DocID));
        }

        [Fact]
        public void ReferencesChangedWhenAReferencedDocumentIsCheckedIn()
        {
            DocStorage ds = Server.Reset();
            Server.Put("dms00001\\m.rvt", "master");
            Server.Put("dms00001\\l.rvt", "link");
            Assert.True(ds.IsConnected());
            Server.Link("dms00001\\m.rvt", "dms00001\\l.rvt", 7);
            // The master is opened read-only and the link is checked out, so only the link can be
            // checked in.
            DsDocument oMaster = ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\m.rvt", DocType.Project, true);
            DsDocument oLink = ds.OpenDocumentByAppPath(Server.Drive + "\\dms00001\\l.rvt", DocType.Project, false);
            DsDocument oChanged = null;
            string sUpdated = null;
            // The handler records which open document is told of the change and the first
            // reference passed to it.
            DocStorage.ReferencesChangedEventHandler handler = (d, server, refs, local) => { oChanged = d; sUpdated = refs[0]; };
            ds.ReferencesChanged += handler;
            try
            {
                Assert.Equal(ErrStatus.OK, oLink.CheckIn(true, false, false, false));
            }
            finally
            {
                // The handler is removed in finally so it does not stay attached to ds when an
                // assertion fails.
                ds.ReferencesChanged -= handler;
            }
            Assert.Same(oMaster, oChanged);
            Assert.Equal(oLink.WorkDirFilePath, sUpdated);
            // After this check-in with these arguments, the link is still checked out to the
            // tester.
            Assert.Equal("tester", Server.Doc("dms00001\\l.rvt").OutTo);
        }
    }
}
