// Replacement of the document management server's client library (outside code that cannot be had
// here). It does the server's work on this machine: the server is a folder (the data source) with
// documents in dmsNNNNN folders and a state file; local copies go to a working directory with the
// same dmsNNNNN folders. Its dialogs list what fits and read the user's choice from standard input.
// Settings come from the environment: PWINTEGRATOR_DATASOURCE, PWINTEGRATOR_WORKDIR,
// PWINTEGRATOR_USER, PWINTEGRATOR_CULTURE, PWINTEGRATOR_MAXFILENAME, PWINTEGRATOR_INSTALLPATH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace PWIntegratorNet
{
    #region Types shared with the caller
    public enum LOGGER_SEVERITY { LOG_INFO, LOG_WARNING, LOG_ERROR }

    /// <summary>
    /// Result of the server's dialogs; the numbers are those of DS.ErrStatus.
    /// </summary>
    public enum FileDialogResult { ProcessInApplication = 0, Cancel = 2, OpenFromDisk = 3 }

    /// <summary>
    /// A reference (link) of a server document to another one.
    /// </summary>
    public class ReferenceInfo
    {
        public string OdmaID;
        public ulong ElementID;
    }
    #endregion

    #region Server state file
    public class ServerDocument
    {
        public string OdmaID;
        /// <summary>dmsNNNNN\name</summary>
        public string Path;
        public int Version = 1;
        public string OutTo = "";
        /// <summary>A permission file of a central file: its host copy lives in the central file's backup folder.</summary>
        public bool Permission;
        public List<ReferenceInfo> References = new List<ReferenceInfo>();
    }

    public class ServerFolder
    {
        /// <summary>dmsNNNNN</summary>
        public string Name;
        /// <summary>The folder's path on the server.</summary>
        public string Path;
    }

    public class DataSourceAttribute
    {
        public string Set;
        public int Index;
        public string Value;
    }

    public class ServerState
    {
        public const string FileName = "pwserver.xml";
        public int LastID;
        public List<string> Users = new List<string>();
        public List<DataSourceAttribute> Attributes = new List<DataSourceAttribute>();
        public List<ServerFolder> Folders = new List<ServerFolder>();
        public List<ServerDocument> Documents = new List<ServerDocument>();
    }
    #endregion

    public class PWProvider
    {
        #region Events
        public class OpenEventArgs : EventArgs
        {
            public string OdmaID;
            public bool? ReadOnly;
        }
        public delegate void DDEOpenEventHandler(object sender, OpenEventArgs e);
        public delegate void ReferenceChangedEventHandler(object sender, string sMasterPath, List<string> sUpdatedRefsList);
        public delegate void ConnectionLostEventHandler(object sender, EventArgs e);

        public event DDEOpenEventHandler OpenFromPWEEvent;
        public event ReferenceChangedEventHandler ReferenceChanged;
        public event ConnectionLostEventHandler ServerConnectionLost;
        #endregion

        #region members
        private static readonly object s_oLock = new object();
        private static readonly List<PWProvider> s_providers = new List<PWProvider>();
        private static readonly Regex s_oServerPath = new Regex(@"(dms\d{5})[\\/]+([^\\/]+)$", RegexOptions.IgnoreCase);
        private static readonly XmlSerializer s_oSerializer = new XmlSerializer(typeof(ServerState));

        private string m_sDataSource;
        private string m_sWorkDir;
        private string m_sUserName;
        private string m_sCulture;
        private long m_lMaxFileName;
        private string m_sInstallPath;
        private bool m_bLoggedIn;
        private bool m_bOpenFromDiskEnabled = true;
        private HashSet<string> m_OpenDocs = new HashSet<string>();
        #endregion

        public PWProvider(string sAppName, IntPtr hwnd)
        {
            string sBase = Path.Combine(Path.GetTempPath(), "pwintegrator");
            m_sDataSource = Setting("DATASOURCE", Path.Combine(sBase, "datasource"));
            m_sWorkDir = Setting("WORKDIR", Path.Combine(sBase, "workdir"));
            m_sUserName = Setting("USER", Environment.UserName);
            m_sCulture = Setting("CULTURE", "en-US");
            m_lMaxFileName = long.Parse(Setting("MAXFILENAME", "100"));
            m_sInstallPath = Setting("INSTALLPATH", Path.GetDirectoryName(typeof(PWProvider).Assembly.Location));
        }

        private static string Setting(string sName, string sDefault)
        {
            string sValue = Environment.GetEnvironmentVariable("PWINTEGRATOR_" + sName);
            return string.IsNullOrEmpty(sValue) ? sDefault : sValue.TrimEnd('/', '\\');
        }

        #region Session
        public bool DMSOFF { get; set; }
        public bool GeneralDMSOFF { get { return false; } }
        public bool IsUseCaptive { get { return false; } }
        public string PWRegistryKey { get { return @"Software\PWIntegratorNet"; } }
        public string PWInstallPath { get { return m_sInstallPath; } }
        public string CurrentWinCultureCode { get { return m_sCulture; } }

        public bool Initialize()
        {
            Directory.CreateDirectory(m_sDataSource);
            lock (s_oLock)
            {
                if (!s_providers.Contains(this))
                {
                    s_providers.Add(this);
                }
            }
            return true;
        }

        public void Uninitialize()
        {
            lock (s_oLock)
            {
                s_providers.Remove(this);
            }
        }

        public bool Login(IntPtr hwnd)
        {
            m_bLoggedIn = Directory.Exists(m_sDataSource);
            if (m_bLoggedIn)
            {
                Update(st => { if (!st.Users.Contains(m_sUserName)) st.Users.Add(m_sUserName); return true; });
            }
            return m_bLoggedIn;
        }

        public bool Logout()
        {
            m_bLoggedIn = false;
            return true;
        }

        public string GetUserName()
        {
            return m_sUserName;
        }

        public long GetMaxFileName()
        {
            return m_lMaxFileName;
        }

        public string GetWorkingDirectory()
        {
            Directory.CreateDirectory(m_sWorkDir);
            return m_sWorkDir;
        }

        public void DisableProgressBar() { }
        public void EnableDocumentCache(bool bEnable) { }
        public bool FinishClosing() { return true; }

        public void EnableOpenFromDiskBtn(bool bEnable)
        {
            m_bOpenFromDiskEnabled = bEnable;
        }

        public string GetDataSourceStringAttribute(string sSet, int iIndex)
        {
            return Update(st => st.Attributes.Where(a => a.Set == sSet && a.Index == iIndex)
                                             .Select(a => a.Value).FirstOrDefault()) ?? "";
        }

        /// <summary>
        /// Appends a line to the server's log, pwintegrator.log in the data source.
        /// </summary>
        public void WriteMessage(LOGGER_SEVERITY severity, string sMessage)
        {
            lock (s_oLock)
            {
                if (Directory.Exists(m_sDataSource))
                {
                    File.AppendAllText(Path.Combine(m_sDataSource, "pwintegrator.log"),
                        DateTime.Now.ToString("s") + " " + m_sUserName + " " + severity + " " + sMessage + Environment.NewLine);
                }
            }
        }
        #endregion

        #region State
        /// <summary>
        /// Runs an action on the server's state under the lock and saves it. Files put into a dmsNNNNN
        /// folder by hand become documents here. An unreachable data source raises ServerConnectionLost.
        /// </summary>
        private T Update<T>(Func<ServerState, T> action)
        {
            bool bLost = false;
            T result = default(T);
            lock (s_oLock)
            {
                string sStateFile = Path.Combine(m_sDataSource, ServerState.FileName);
                if (!Directory.Exists(m_sDataSource))
                {
                    bLost = m_bLoggedIn;
                    m_bLoggedIn = false;
                }
                else
                {
                    ServerState st = new ServerState();
                    if (File.Exists(sStateFile))
                    {
                        using (FileStream fs = File.OpenRead(sStateFile))
                        {
                            st = (ServerState)s_oSerializer.Deserialize(fs);
                        }
                    }
                    foreach (string sDir in Directory.GetDirectories(m_sDataSource, "dms*"))
                    {
                        string sFolder = Path.GetFileName(sDir);
                        if (!st.Folders.Any(f => f.Name.Equals(sFolder, StringComparison.OrdinalIgnoreCase)))
                        {
                            st.Folders.Add(new ServerFolder { Name = sFolder, Path = sFolder });
                        }
                        foreach (string sFile in Directory.GetFiles(sDir))
                        {
                            string sPath = sFolder + "\\" + Path.GetFileName(sFile);
                            if (FindByPath(st, sPath) == null)
                            {
                                st.Documents.Add(new ServerDocument { OdmaID = NewID(st), Path = sPath });
                            }
                        }
                    }
                    result = action(st);
                    using (FileStream fs = File.Create(sStateFile))
                    {
                        s_oSerializer.Serialize(fs, st);
                    }
                }
            }
            if (bLost && ServerConnectionLost != null)
            {
                ServerConnectionLost(this, EventArgs.Empty);
            }
            return result;
        }

        private string NewID(ServerState st)
        {
            return @"pw:\\" + Path.GetFileName(m_sDataSource) + @"\Documents\D{" + (++st.LastID) + "}";
        }

        private static ServerDocument FindByPath(ServerState st, string sPath)
        {
            Match m = s_oServerPath.Match(sPath ?? "");
            if (!m.Success)
            {
                return null;
            }
            string sKey = m.Groups[1].Value + "\\" + m.Groups[2].Value;
            return st.Documents.FirstOrDefault(d => d.Path.Equals(sKey, StringComparison.OrdinalIgnoreCase));
        }

        private static ServerDocument FindByID(ServerState st, string sOdmaID)
        {
            return st.Documents.FirstOrDefault(d => d.OdmaID == sOdmaID);
        }

        private string ServerFile(ServerDocument doc)
        {
            return m_sDataSource + "\\" + doc.Path;
        }

        private string LocalFile(ServerDocument doc)
        {
            return m_sWorkDir + "\\" + doc.Path;
        }

        /// <summary>
        /// Where the host sees a permission file "dir\central_perm.dat": "dir\central_backup\perm.dat".
        /// </summary>
        private static string BackupFile(string sLocal)
        {
            string sName = Path.GetFileName(sLocal);
            return Path.GetDirectoryName(sLocal) + "\\" + sName.Substring(0, sName.LastIndexOf('_') + 1) + "backup\\" + sName.Substring(sName.LastIndexOf('_') + 1);
        }

        /// <summary>
        /// Copies a document from the server to the working directory, and a permission file on to
        /// its backup folder too.
        /// </summary>
        private string CopyOut(ServerDocument doc)
        {
            string sLocal = LocalFile(doc);
            if (!File.Exists(ServerFile(doc)))
            {
                return "";
            }
            Directory.CreateDirectory(Path.GetDirectoryName(sLocal));
            File.Copy(ServerFile(doc), sLocal, true);
            if (doc.Permission)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BackupFile(sLocal)));
                File.Copy(sLocal, BackupFile(sLocal), true);
            }
            m_OpenDocs.Add(doc.OdmaID);
            return sLocal;
        }
        #endregion

        #region Documents
        public string LocalPathToODMAID(string sLocalPath)
        {
            return Update(st => { ServerDocument d = FindByPath(st, sLocalPath); return d == null ? "" : d.OdmaID; }) ?? "";
        }

        public string ODMAIDToLocalPath(string sOdmaID)
        {
            return Update(st => { ServerDocument d = FindByID(st, sOdmaID); return d == null ? "" : LocalFile(d); }) ?? "";
        }

        public bool IsDocumentExists(string sLocalPath)
        {
            return LocalPathToODMAID(sLocalPath) != "";
        }

        public bool IsOutToMe(string sOdmaID)
        {
            return Update(st => { ServerDocument d = FindByID(st, sOdmaID); return d != null && d.OutTo == m_sUserName; });
        }

        public string OpenDocumentReadonly(string sOdmaID, bool bIsPermissionFile)
        {
            return Update(st =>
            {
                ServerDocument d = FindByID(st, sOdmaID);
                if (d == null)
                {
                    return "";
                }
                d.Permission |= bIsPermissionFile;
                return CopyOut(d);
            }) ?? "";
        }

        public string GetDocumentOwner(string sOdmaID)
        {
            return Update(st => { ServerDocument d = FindByID(st, sOdmaID); return d == null ? "" : d.OutTo; }) ?? "";
        }

        public int GetDocumentVersion(string sOdmaID)
        {
            return Update(st => { ServerDocument d = FindByID(st, sOdmaID); return d == null ? 0 : d.Version; });
        }

        public string InitLink(string sOdmaID)
        {
            return OpenDocumentReadonly(sOdmaID, false);
        }

        /// <summary>
        /// Checks a document out to this user. One held by another user is copied out read-only
        /// instead: silently, or when the user agrees; with bForceWriteOpen it is not opened.
        /// </summary>
        public string OpenDocumentReadWrite(string sOdmaID, ref bool bIsReadOnly, bool bSilent, ref bool bCancelled, bool bForceWriteOpen)
        {
            bool bReadOnly = false, bCancel = false;
            string sLocal = Update(st =>
            {
                ServerDocument d = FindByID(st, sOdmaID);
                if (d == null)
                {
                    return "";
                }
                if (d.OutTo != "" && d.OutTo != m_sUserName)
                {
                    if (bForceWriteOpen)
                    {
                        return "";
                    }
                    if (!bSilent && Ask(d.Path + " is checked out to " + d.OutTo + ". Open it read-only? (y/n)", null) != "y")
                    {
                        bCancel = true;
                        return "";
                    }
                    bReadOnly = true;
                    return CopyOut(d);
                }
                if (d.OutTo == m_sUserName && File.Exists(LocalFile(d)))
                {
                    m_OpenDocs.Add(d.OdmaID);
                    return LocalFile(d);
                }
                d.OutTo = m_sUserName;
                return CopyOut(d);
            }) ?? "";
            bIsReadOnly = bReadOnly;
            bCancelled = bCancel;
            return sLocal;
        }

        /// <summary>
        /// The application is done with a document: one checked out to this user is released
        /// without copying it back.
        /// </summary>
        public bool CloseDocument(string sLocalPath)
        {
            return Update(st =>
            {
                ServerDocument d = FindByPath(st, sLocalPath);
                if (d == null)
                {
                    return false;
                }
                if (d.OutTo == m_sUserName)
                {
                    d.OutTo = "";
                }
                m_OpenDocs.Remove(d.OdmaID);
                return true;
            });
        }

        /// <summary>
        /// Copies a document checked out to this user back to the server as a new version, and
        /// releases it unless it is kept out. A permission file is taken from its backup folder.
        /// Open documents that reference it are told.
        /// </summary>
        public bool CheckInDocument(string sLocalPath, bool bKeepCheckedOut)
        {
            string sOdmaID = Update(st =>
            {
                ServerDocument d = FindByPath(st, sLocalPath);
                if (d == null || d.OutTo != m_sUserName || !File.Exists(sLocalPath))
                {
                    return null;
                }
                if (d.Permission && File.Exists(BackupFile(sLocalPath)))
                {
                    File.Copy(BackupFile(sLocalPath), sLocalPath, true);
                }
                File.Copy(sLocalPath, ServerFile(d), true);
                d.Version++;
                if (!bKeepCheckedOut)
                {
                    d.OutTo = "";
                    m_OpenDocs.Remove(d.OdmaID);
                }
                return d.OdmaID;
            });
            if (sOdmaID == null)
            {
                return false;
            }
            PWProvider[] providers;
            lock (s_oLock)
            {
                providers = s_providers.ToArray();
            }
            foreach (PWProvider p in providers)
            {
                p.NotifyReferenceChanged(sOdmaID);
            }
            return true;
        }

        private void NotifyReferenceChanged(string sChangedOdmaID)
        {
            List<string> masters = Update(st => st.Documents
                .Where(d => m_OpenDocs.Contains(d.OdmaID) && d.References.Any(r => r.OdmaID == sChangedOdmaID))
                .Select(d => LocalFile(d)).ToList());
            foreach (string sMaster in masters ?? new List<string>())
            {
                if (ReferenceChanged != null)
                {
                    ReferenceChanged(this, sMaster, new List<string> { sChangedOdmaID });
                }
            }
        }

        /// <summary>
        /// Puts a file of the working directory on the server, checked out to this user; type 0 is a
        /// permission file.
        /// </summary>
        public string CreateDocument(string sLocalPath, int iDocType)
        {
            return Update(st =>
            {
                Match m = s_oServerPath.Match(sLocalPath);
                if (!m.Success || !File.Exists(sLocalPath) || FindByPath(st, sLocalPath) != null)
                {
                    return "";
                }
                ServerDocument d = new ServerDocument { OdmaID = NewID(st), Path = m.Groups[1].Value + "\\" + m.Groups[2].Value, OutTo = m_sUserName, Permission = iDocType == 0 };
                Directory.CreateDirectory(Path.GetDirectoryName(ServerFile(d)));
                File.Copy(sLocalPath, ServerFile(d), true);
                st.Documents.Add(d);
                m_OpenDocs.Add(d.OdmaID);
                return d.OdmaID;
            }) ?? "";
        }

        public bool DeleteDocument(string sLocalPath)
        {
            return Update(st =>
            {
                ServerDocument d = FindByPath(st, sLocalPath);
                if (d == null)
                {
                    return false;
                }
                File.Delete(ServerFile(d));
                File.Delete(LocalFile(d));
                st.Documents.Remove(d);
                m_OpenDocs.Remove(d.OdmaID);
                return true;
            });
        }

        /// <summary>
        /// Copies the server's content over the local copy.
        /// </summary>
        public bool UpdateLocalCopy(string sOdmaID)
        {
            return Update(st => { ServerDocument d = FindByID(st, sOdmaID); return d != null && CopyOut(d) != ""; });
        }

        public Dictionary<string, ReferenceInfo> GetDocumentReferences(string sOdmaID)
        {
            return Update(st =>
            {
                ServerDocument d = FindByID(st, sOdmaID);
                return d == null ? new Dictionary<string, ReferenceInfo>() : d.References.ToDictionary(r => r.OdmaID);
            }) ?? new Dictionary<string, ReferenceInfo>();
        }

        /// <summary>
        /// Opens a document that the master references under the link's element ID.
        /// </summary>
        public bool OpenLinkAsNewDocument(string sMasterPath, string sLinkPath, ulong uiLinkID, ref bool bIsReadOnly)
        {
            string sLinkID = Update(st =>
            {
                ServerDocument master = FindByPath(st, sMasterPath), link = FindByPath(st, sLinkPath);
                return master != null && link != null && master.References.Any(r => r.OdmaID == link.OdmaID && r.ElementID == uiLinkID)
                    ? link.OdmaID : null;
            });
            if (sLinkID == null)
            {
                return false;
            }
            bool bCancelled = false;
            return (bIsReadOnly ? OpenDocumentReadonly(sLinkID, false)
                                : OpenDocumentReadWrite(sLinkID, ref bIsReadOnly, true, ref bCancelled, false)) != "";
        }

        public string GetDocumentMoniker(string sOdmaID)
        {
            return Update(st =>
            {
                ServerDocument d = FindByID(st, sOdmaID);
                return d == null ? "" : FolderMoniker(st, d.Path.Substring(0, 8)) + Path.GetFileName(d.Path);
            }) ?? "";
        }
        #endregion

        #region Folders
        private string FolderMoniker(ServerState st, string sFolder)
        {
            ServerFolder f = st.Folders.FirstOrDefault(x => x.Name.Equals(sFolder, StringComparison.OrdinalIgnoreCase));
            return f == null ? "" : @"pw:\\" + Path.GetFileName(m_sDataSource) + @"\Documents\" + f.Path + "\\";
        }

        private string FolderID(string sFolder)
        {
            return @"pw:\\" + Path.GetFileName(m_sDataSource) + @"\Folders\" + sFolder;
        }

        private static ServerFolder FindFolder(ServerState st, string sFolderID)
        {
            return st.Folders.FirstOrDefault(f => sFolderID != null && sFolderID.EndsWith("\\" + f.Name, StringComparison.OrdinalIgnoreCase));
        }

        public string GetFolderPath(string sFolderID)
        {
            return Update(st => { ServerFolder f = FindFolder(st, sFolderID); return f == null ? "" : f.Path; }) ?? "";
        }

        public string GetFolderMoniker(string sFolderID)
        {
            return Update(st => { ServerFolder f = FindFolder(st, sFolderID); return f == null ? "" : FolderMoniker(st, f.Name); }) ?? "";
        }

        /// <summary>
        /// Puts the files of a local folder into the server folder with the given path, made when
        /// there is none.
        /// </summary>
        public bool ImportLocalFolderToPW(string sPWFolderPath, string sLocalPath)
        {
            if (!Directory.Exists(sLocalPath))
            {
                return false;
            }
            return Update(st =>
            {
                ServerFolder f = st.Folders.FirstOrDefault(x => x.Path.Equals(sPWFolderPath, StringComparison.OrdinalIgnoreCase));
                if (f == null)
                {
                    f = new ServerFolder { Name = "dms" + (st.Folders.Count + 1).ToString("D5"), Path = sPWFolderPath };
                    while (st.Folders.Any(x => x.Name == f.Name)) f.Name = "dms" + (int.Parse(f.Name.Substring(3)) + 1).ToString("D5");
                    st.Folders.Add(f);
                }
                Directory.CreateDirectory(m_sDataSource + "\\" + f.Name);
                foreach (string sFile in Directory.GetFiles(sLocalPath))
                {
                    ServerDocument d = new ServerDocument { Path = f.Name + "\\" + Path.GetFileName(sFile) };
                    if (FindByPath(st, d.Path) == null)
                    {
                        d.OdmaID = NewID(st);
                        st.Documents.Add(d);
                    }
                    File.Copy(sFile, ServerFile(d), true);
                }
                return true;
            });
        }
        #endregion

        #region Dialogs
        /// <summary>
        /// Shows a question and the choices, and reads the answer from standard input.
        /// </summary>
        private string Ask(string sTitle, IEnumerable<string> choices)
        {
            Console.WriteLine("[server] " + sTitle);
            foreach (string sChoice in choices ?? new string[0])
            {
                Console.WriteLine("[server]   " + sChoice);
            }
            Console.WriteLine("[server] Type a server path, 'disk' for the local disk, or an empty line to cancel:");
            return (Console.In.ReadLine() ?? "").Trim();
        }

        /// <summary>
        /// Lets the user pick server documents whose extension fits the filter ("descr|*.a;*.b|...||").
        /// Returns null on cancel, none with bFromDisk set for the local disk, else the documents chosen
        /// (several are typed separated by '|').
        /// </summary>
        private List<ServerDocument> ChooseDocuments(string sTitle, string sFilter, string sHighlightOdmaID, ref bool bFromDisk)
        {
            List<string> exts = Regex.Matches(sFilter ?? "", @"\*(\.\w+)").Cast<Match>().Select(m => m.Groups[1].Value.ToLower()).ToList();
            bool bDiskEnabled = m_bOpenFromDiskEnabled;
            m_bOpenFromDiskEnabled = true;
            while (true)
            {
                List<ServerDocument> docs = Update(st => st.Documents) ?? new List<ServerDocument>();
                string sAnswer = Ask(sTitle, docs.Where(d => exts.Count == 0 || exts.Contains(Path.GetExtension(d.Path).ToLower()))
                                                 .Select(d => d.Path + (d.OdmaID == sHighlightOdmaID ? " *" : "")));
                if (sAnswer == "")
                {
                    return null;
                }
                if (sAnswer == "disk" && bDiskEnabled)
                {
                    bFromDisk = true;
                    return new List<ServerDocument>();
                }
                List<ServerDocument> chosen = sAnswer.Split('|').Select(s => docs.FirstOrDefault(d => d.Path.Equals(s.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase))).ToList();
                if (!chosen.Contains(null))
                {
                    return chosen;
                }
                Console.WriteLine("[server] No such document.");
            }
        }

        public bool CopyOutFileDialog(ref string sSelectedFilePath, ref bool bSelectedFromDisk, string sTitle, string sFilter)
        {
            List<ServerDocument> chosen = ChooseDocuments(sTitle, sFilter, null, ref bSelectedFromDisk);
            if (chosen == null)
            {
                return false;
            }
            if (!bSelectedFromDisk)
            {
                sSelectedFilePath = OpenDocumentReadonly(chosen[0].OdmaID, false);
            }
            return true;
        }

        public bool OpenDocumentDialog(ref string sSelectedFilePath, ref bool bReadOnly, ref bool bSelectedFromDisk, string sTitle, string sFilter, ref bool bOpenFailed)
        {
            List<ServerDocument> chosen = ChooseDocuments(sTitle, sFilter, null, ref bSelectedFromDisk);
            if (chosen == null)
            {
                return false;
            }
            if (!bSelectedFromDisk)
            {
                bool bCancelled = false, bHeldByOther = false;
                sSelectedFilePath = OpenDocumentReadWrite(chosen[0].OdmaID, ref bHeldByOther, true, ref bCancelled, false);
                bReadOnly |= bHeldByOther;
                bOpenFailed = sSelectedFilePath == "";
                return !bOpenFailed;
            }
            return true;
        }

        /// <summary>
        /// Copies out the documents chosen; their paths come back in the client's drive form W:\dmsNNNNN\name.
        /// </summary>
        public string SelectAndOpenDocuments(ref bool bSelectedFromDisk, string sTitle, string sFilter)
        {
            List<ServerDocument> chosen = ChooseDocuments(sTitle, sFilter, null, ref bSelectedFromDisk);
            if (chosen == null || bSelectedFromDisk)
            {
                return "";
            }
            return string.Join("|", chosen.Where(d => OpenDocumentReadonly(d.OdmaID, false) != "").Select(d => "W:\\" + d.Path));
        }

        public FileDialogResult ReferenceSelectToAttach(string sTitle, string sFilter, string sHighlightOdmaID, out string sSelectedFilePath, out string sOdmaID)
        {
            bool bFromDisk = false;
            sSelectedFilePath = null;
            sOdmaID = null;
            List<ServerDocument> chosen = ChooseDocuments(sTitle, sFilter, sHighlightOdmaID, ref bFromDisk);
            if (chosen == null)
            {
                return FileDialogResult.Cancel;
            }
            if (bFromDisk)
            {
                return FileDialogResult.OpenFromDisk;
            }
            sOdmaID = chosen[0].OdmaID;
            sSelectedFilePath = OpenDocumentReadonly(sOdmaID, false);
            return FileDialogResult.ProcessInApplication;
        }

        public bool SaveAsDialog(string sCurrentFilePath, string[] asExt, string[] asDescr, ref string sSelectedFilePath, ref bool bSelectedFromDisk)
        {
            uint lFilterIndex = 0;
            return SaveAsDialog(sCurrentFilePath, asExt, asDescr, ref sSelectedFilePath, ref bSelectedFromDisk, ref lFilterIndex);
        }

        /// <summary>
        /// Asks for a server path (dmsNNNNN\name) and makes a new document there, checked out to
        /// this user, with an empty local copy. lFilterIndex tells which of the extensions was used.
        /// </summary>
        public bool SaveAsDialog(string sCurrentFilePath, string[] asExt, string[] asDescr, ref string sSelectedFilePath, ref bool bSelectedFromDisk, ref uint lFilterIndex)
        {
            while (true)
            {
                string sAnswer = Ask("Save as " + Path.GetFileName(sCurrentFilePath ?? "") + " (" + string.Join(", ", asDescr) + ")", null);
                if (sAnswer == "")
                {
                    return false;
                }
                if (sAnswer == "disk")
                {
                    bSelectedFromDisk = true;
                    return true;
                }
                Match m = s_oServerPath.Match(sAnswer);
                string sNew = m.Success ? m_sWorkDir + "\\" + m.Groups[1].Value + "\\" + m.Groups[2].Value : "";
                if (sNew != "")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sNew));
                    File.WriteAllBytes(sNew, new byte[0]);
                    if (CreateDocument(sNew, -1) != "")
                    {
                        sSelectedFilePath = sNew;
                        lFilterIndex = (uint)(Array.IndexOf(asExt, Path.GetExtension(sNew).ToLower()) + 1);
                        return true;
                    }
                }
                Console.WriteLine("[server] A new document cannot be made there.");
            }
        }

        public FileDialogResult SelectFolder(ref string sFolderID, string sExtraBtnText)
        {
            while (true)
            {
                List<ServerFolder> folders = Update(st => st.Folders) ?? new List<ServerFolder>();
                string sAnswer = Ask("Select a folder, or 'disk' for " + sExtraBtnText, folders.Select(f => f.Name + " " + f.Path));
                if (sAnswer == "")
                {
                    return FileDialogResult.Cancel;
                }
                if (sAnswer == "disk")
                {
                    return FileDialogResult.OpenFromDisk;
                }
                ServerFolder folder = folders.FirstOrDefault(f => f.Name.Equals(sAnswer, StringComparison.OrdinalIgnoreCase) || f.Path == sAnswer);
                if (folder != null)
                {
                    sFolderID = FolderID(folder.Name);
                    return FileDialogResult.ProcessInApplication;
                }
            }
        }
        #endregion

        #region Explorer
        /// <summary>
        /// The server's explorer opens one of its documents (dmsNNNNN\name): it checks it out, or
        /// copies it out when asked for read-only, and asks the running applications to open it.
        /// </summary>
        public static void OpenFromExplorer(string sServerPath, bool? bReadOnly)
        {
            PWProvider[] providers;
            lock (s_oLock)
            {
                providers = s_providers.ToArray();
            }
            foreach (PWProvider p in providers)
            {
                string sOdmaID = p.LocalPathToODMAID(sServerPath);
                bool bHeld = false, bCancelled = false;
                if (sOdmaID != "" && p.OpenFromPWEEvent != null &&
                    (bReadOnly == true ? p.OpenDocumentReadonly(sOdmaID, false) : p.OpenDocumentReadWrite(sOdmaID, ref bHeld, true, ref bCancelled, false)) != "")
                {
                    p.OpenFromPWEEvent(p, new OpenEventArgs { OdmaID = sOdmaID, ReadOnly = bReadOnly });
                }
            }
        }
        #endregion
    }
}
