/*
 * Tests of DocStorage's login, drive mapping and connection handling against the shared test
 * Server. Login happens on the first call that needs it. The mapping shows the work directory
 * under the drive path and lasts until Uninitialize. Tests that uninitialize call Initialize again
 * so later tests find the mapping in place.
 */
using System;
using System.IO;
using DS;
using Xunit;

namespace DS.Tests
{
    [Collection("server")]
    public class LoginTests
    {
        [Fact]
        public void FirstNeedLogsInAndMapsTheDriveUntilUninitialize()
        {
            DocStorage ds = Server.Reset();
            Assert.False(ds.IsLoggedIn);
            // Reading UserName is the first call that needs the server, so it logs in.
            Assert.Equal("tester", ds.UserName);
            Assert.True(ds.IsLoggedIn);
            File.WriteAllText(Path.Combine(Server.WorkDir, "seen.txt"), "x");
            // The file written in the work directory is read through the drive path, which shows
            // that the mapping is in place.
            Assert.Equal("x", File.ReadAllText(Server.Drive + "/seen.txt"));
            Assert.True(ds.Logout());

            ds.Uninitialize();
            Assert.False(File.Exists(Server.Drive + "/seen.txt"));
            ds.Initialize();
        }

        [Fact]
        public void NoStorageIsBuiltWhenTheServerCannotBeInitialized()
        {
            Server.Reset();
            // Making a plain file here means the data source path below it can never be a folder.
            File.WriteAllText(Path.Combine(Server.Root, "not-a-folder"), "");
            Environment.SetEnvironmentVariable("PWINTEGRATOR_DATASOURCE", Path.Combine(Server.Root, "not-a-folder", "datasource"));
            try
            {
                // The constructor is non-public, so Activator is called with nonPublic true, and
                // the exception it throws arrives wrapped in TargetInvocationException.
                Assert.Throws<System.Reflection.TargetInvocationException>(() => Activator.CreateInstance(typeof(DocStorage), true));
            }
            finally
            {
                // The variable is restored and the configuration reloaded so later tests use the
                // real data source.
                Environment.SetEnvironmentVariable("PWINTEGRATOR_DATASOURCE", Server.DataSource);
                Configuration.Load();
            }
        }

        [Fact]
        public void LostConnectionLogsInAgainOnNextCall()
        {
            DocStorage ds = Server.Reset();
            Assert.True(ds.IsConnected());
            Directory.Delete(Server.DataSource, true);
            // With the data source gone, the call answers with an empty ID and logs out instead of
            // throwing.
            Assert.Equal("", ds.GetDocumentODMAID(Server.Drive + "\\dms00001\\a.rvt"));
            Assert.False(ds.IsLoggedIn);

            Directory.CreateDirectory(Server.DataSource);
            Assert.True(ds.IsConnected());
            Assert.True(ds.IsLoggedIn);
        }

        [Fact]
        public void ConflictingMappingRefusesLogin()
        {
            DocStorage ds = Server.Reset();
            string sOther = Path.Combine(Server.Root, "other");
            Directory.CreateDirectory(sOther);
            Mono.Unix.UnixSymbolicLinkInfo link = new Mono.Unix.UnixSymbolicLinkInfo(Server.Drive);
            // A symbolic link to another folder already sits at the drive path, so the mapping
            // cannot be made.
            link.CreateSymbolicLinkTo(sOther);
            try
            {
                using (MessageBoxes boxes = new MessageBoxes())
                {
                    Assert.False(ds.IsConnected());
                    Assert.Contains("could not be mapped to " + Server.Drive, boxes.Texts[0]);
                }
            }
            finally
            {
                link.Delete();
            }
        }

        [Fact]
        public void DataSourceAttributeNamesTheDrive()
        {
            DocStorage ds = Server.Reset();
            // Attribute index 1 of the plug-in's set gives the drive root, "/PWTESTATTR", which
            // connecting creates and Uninitialize removes.
            Server.State(st => st.Attributes.Add(new PWIntegratorNet.DataSourceAttribute { Set = PWRevitConst.PWRevitGUID, Index = 1, Value = "/PWTESTATTR" }));
            Assert.True(ds.IsConnected());
            Assert.Equal("/PWTESTATTR\\dms00001\\a.rvt", ds.GetAppPath(Server.WorkDir + "\\dms00001\\a.rvt", DocType.Project));
            Assert.True(Directory.Exists("/PWTESTATTR"));
            ds.Uninitialize();
            Assert.False(Directory.Exists("/PWTESTATTR"));
            ds.Initialize();
        }
    }
}
