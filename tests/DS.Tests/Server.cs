/*
 * Sets up the shared server for the tests. The static constructor points the integration's
 * environment variables at a per-run temporary tree, loads the configuration and gives
 * DocStorage.Instance a window. Reset then wipes that tree and reinitializes the storage before
 * each test. Put, Read and State work directly on the data source folder and its XML state file,
 * so tests can arrange and inspect the server side without going through DocStorage. Input scripts
 * console answers, and MessageBoxes answers modal dialogs on a timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using DS;
using PWIntegratorNet;
using Xunit;

namespace DS.Tests
{
    /// <summary>
    /// xUnit creates one ServerCollection for all classes marked Collection("server") and disposes
    /// it after their last test. With parallelization off, those tests never overlap, which matters
    /// because they share the static Server paths, the environment variables and
    /// DocStorage.Instance.
    /// </summary>
    [CollectionDefinition("server", DisableParallelization = true)]
    public class ServerCollection : ICollectionFixture<ServerCollection>, IDisposable
    {
        /// <summary>The tests leave no mapping of the drive behind.</summary>
        public void Dispose()
        {
            Server.RemoveMapping();
        }
    }

    /// <summary>
    /// Points the server replacement at a fresh data source and working directory and gives
    /// DocStorage.Instance its window; Reset starts every test from an empty server.
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits, so each test run works under a temporary folder
        /// of its own; DataSource and WorkDir sit beneath it and are wiped by Reset.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ds-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string DataSource = Path.Combine(Root, "datasource");
        public static readonly string WorkDir = Path.Combine(Root, "workdir");
        public static readonly Form Window;

        static Server()
        {
            // These variables are set before Configuration.Load so the loaded configuration sees
            // this run's folders, user and install path; the help test relies on the install path
            // being under Root.
            Environment.SetEnvironmentVariable("PWINTEGRATOR_DATASOURCE", DataSource);
            Environment.SetEnvironmentVariable("PWINTEGRATOR_WORKDIR", WorkDir);
            Environment.SetEnvironmentVariable("PWINTEGRATOR_USER", "tester");
            Environment.SetEnvironmentVariable("PWINTEGRATOR_INSTALLPATH", Path.Combine(Root, "install"));
            Configuration.Load();
            RemoveMapping();
            Window = new Form();
            DocStorage.Instance.AppWindow = Window;
        }

        public static string Drive { get { return Configuration.MappedDriveLetter; } }

        /// <summary>Removes a mapping of the drive that a test run left.</summary>
        public static void RemoveMapping()
        {
            // The mapping is a symbolic link named by the configured drive letter, and it is
            // deleted only when it exists.
            Mono.Unix.UnixSymbolicLinkInfo mapping = new Mono.Unix.UnixSymbolicLinkInfo(Configuration.MappedDriveLetter);
            if (mapping.Exists)
            {
                mapping.Delete();
            }
        }

        public static DocStorage Reset()
        {
            // Uninitialize runs under MessageBoxes, so any dialog it raises is answered with OK
            // instead of blocking the run.
            DocStorage ds = DocStorage.Instance;
            using (new MessageBoxes())
            {
                ds.Uninitialize();
            }
            // Deleting Root removes the data source and working directories, so after the
            // configuration is reloaded every test starts from an empty server with integration
            // enabled.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            Configuration.Load();
            ds.IntegrationEnabled = true;
            ds.Initialize();
            // Console.In is left empty, so code under test that reads an answer gets end of input
            // unless the test calls Input.
            Console.SetIn(new StringReader(""));
            return ds;
        }

        /// <summary>Puts a file into the data source by hand (dmsNNNNN\name).</summary>
        public static void Put(string sServerPath, string sContent)
        {
            // Server paths use backslashes, which become forward slashes here; for example
            // dms00001\a.rvt lands in DataSource/dms00001/a.rvt, and its folder is created first.
            string sFile = Path.Combine(DataSource, sServerPath.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(sFile));
            File.WriteAllText(sFile, sContent);
        }

        public static string Read(string sServerPath)
        {
            return File.ReadAllText(Path.Combine(DataSource, sServerPath.Replace('\\', '/')));
        }

        public static void Input(params string[] lines)
        {
            // Each argument becomes one line, and a newline follows the last one.
            // Input("Projects\\Tower", "", "disk") therefore gives three successive ReadLine
            // answers, the middle one empty.
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
        }

        public static ServerState State(Action<ServerState> edit = null)
        {
            // The state file is read only after this call through a new provider; its return value
            // is discarded.
            new PWProvider("test", IntPtr.Zero).LocalPathToODMAID("");
            XmlSerializer xs = new XmlSerializer(typeof(ServerState));
            string sFile = Path.Combine(DataSource, ServerState.FileName);
            ServerState st;
            using (FileStream fs = File.OpenRead(sFile))
            {
                st = (ServerState)xs.Deserialize(fs);
            }
            // With an edit, the object is changed in memory and the whole file is rewritten, with
            // File.Create truncating the old content. The edited object is returned, so callers
            // see their change without reading the file again.
            if (edit != null)
            {
                edit(st);
                using (FileStream fs = File.Create(sFile))
                {
                    xs.Serialize(fs, st);
                }
            }
            return st;
        }

        /// <summary>Another user on the same data source, with a working directory of his own.</summary>
        public static PWProvider OtherUser()
        {
            // The user and working directory are switched only around the constructor and then
            // restored to the fixture's values, so everything created afterwards still runs as
            // tester in WorkDir.
            Environment.SetEnvironmentVariable("PWINTEGRATOR_USER", "other");
            Environment.SetEnvironmentVariable("PWINTEGRATOR_WORKDIR", Path.Combine(Root, "otherwork"));
            PWProvider other = new PWProvider("other", IntPtr.Zero);
            Environment.SetEnvironmentVariable("PWINTEGRATOR_USER", "tester");
            Environment.SetEnvironmentVariable("PWINTEGRATOR_WORKDIR", WorkDir);
            return other;
        }

        /// <summary>Waits up to five seconds for a condition.</summary>
        public static bool Within(Func<bool> condition)
        {
            // The condition is tried before each of at most 100 sleeps of 50 ms, about five
            // seconds in all. It is tried once more after the loop, so a condition that turns true
            // during the last sleep still counts.
            for (int i = 0; i < 100 && !condition(); ++i)
            {
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>Makes a server document reference another under a link's element ID.</summary>
        public static void Link(string sMasterPath, string sLinkPath, ulong uiElementID)
        {
            // The link's ODMA ID comes from the state file. The master is found by exact path and
            // given a reference with that ID and element ID; a master path with no document makes
            // Find return null and the edit throw.
            string sLinkID = Doc(sLinkPath).OdmaID;
            State(st => st.Documents.Find(d => d.Path == sMasterPath).References.Add(new ReferenceInfo { OdmaID = sLinkID, ElementID = uiElementID }));
        }

        public static ServerDocument Doc(string sServerPath)
        {
            // Single throws when no document, or more than one, has the path.
            return State().Documents.Single(d => d.Path == sServerPath);
        }
    }

    /// <summary>
    /// Answers every message box shown while it lives, and records their texts.
    /// </summary>
    public class MessageBoxes : IDisposable
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, and a modal dialog runs its own message
        /// loop, so ticks still arrive while the code under test waits for the box.
        /// </summary>
        private readonly Timer m_oTimer = new Timer { Interval = 50 };
        public readonly List<string> Texts = new List<string>();

        public MessageBoxes(DialogResult answer = DialogResult.OK)
        {
            m_oTimer.Tick += (s, e) =>
            {
                // The modal forms are copied with ToList before any is answered, because setting
                // DialogResult closes a modal form and changes Application.OpenForms. The text
                // comes from a non-public field named msgbox_text when the form's type has one,
                // else from the form's caption.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Texts.Add(text == null ? f.Text : (string)text.GetValue(f));
                    f.DialogResult = answer;
                }
            };
            m_oTimer.Start();
        }

        public void Dispose()
        {
            m_oTimer.Dispose();
        }
    }

    /// <summary>
    /// Records the notifications that Logger hands it.
    /// </summary>
    public class NotificationWindow : INotificationWindow
    {
        public readonly List<string> Shown = new List<string>();

        public void WriteNotification(string message, string caption, NotificationPriority priority)
        {
            // The list is locked because notifications can arrive from a thread other than the
            // test's, as in the polling test.
            lock (Shown) Shown.Add(caption + ": " + message);
        }
    }
}
