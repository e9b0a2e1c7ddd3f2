using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using PWIntegratorNet;

namespace DS
{
    #region Document Storage Object
    /// <summary>
    /// Singleton with a private constructor, so the only way to get an object is the Instance
    /// property; message boxes are owned by Instance.AppWindow or AppWindow, which are the same
    /// object once Instance is built.
    /// </summary>
    public class DocStorage
    {
        /// <summary>
        /// Document storage global implicit interface
        /// </summary>

        const uint DDD_REMOVE_DEFINITION = 0x00000002;
        /// <summary>
        /// Flag values for DefineDosDevice: zero adds a drive letter definition and
        /// DDD_REMOVE_DEFINITION removes one; MapWorkDir picks between them.
        /// </summary>
        const uint DDD_ADD_DEFINITION = 0x00000000;
        /// <summary>
        /// Due time of the reinit timer, in milliseconds, armed when the user keeps integration off
        /// during an open request from the provider; the storage is then torn down and rebuilt one
        /// second later, after the handler has returned.
        /// </summary>
        const long REINIT_DELAY_MS = 1000;
        /// <summary>
        /// Matched as a prefix of requested assembly names in CurrentDomain_AssemblyResolve, and
        /// also used, with ".dll" added, as the file name of the assembly that handler loads.
        /// </summary>
        private const string integratorInteropName = "pwintegrator.Interop";

        /// <summary>
        /// Host main window handle, read in the constructor when the provider is built and in
        /// ShowHelp as the owner of the help window. It has to be set before Instance is first
        /// read; an IntPtr is passed by value, so a later change doesn't reach a provider that
        /// already exists.
        /// </summary>
        public static IntPtr ApplicationHwnd = IntPtr.Zero;

        /// <summary>
        /// All registered documents, keyed by the long DocID from CreateDSDocument. Lookups by
        /// path, AppID or ODMA ID walk the values and return the first match, and Hashtable
        /// enumeration order isn't defined, so when two documents share a path either one may be
        /// returned.
        /// </summary>
        private Hashtable m_htDocuments;
        /// <summary>
        /// Provider wrapper that does all server work; internal so other classes of the assembly
        /// can reach it. It is created once in the constructor and kept across a reinit, where only
        /// its Initialize and Uninitialize are called again.
        /// </summary>
        internal PWIntegratorNet.PWProvider m_pProvider;
        /// <summary>
        /// Culture built from the provider's Windows culture code; it is also assigned to
        /// LocalizedStrings.Culture and exposed as PWCulture.
        /// </summary>
        private System.Globalization.CultureInfo m_cultureInfo;
        /// <summary>
        /// The three provider handlers are kept in fields so that the very same delegate objects
        /// are added in Initialize and removed in Uninitialize, each time the storage is rebuilt.
        /// </summary>
        private PWIntegratorNet.PWProvider.DDEOpenEventHandler m_DDEOpenDelegate;
        private PWIntegratorNet.PWProvider.ReferenceChangedEventHandler m_ReferenceChangedDelegate;
        private PWIntegratorNet.PWProvider.ConnectionLostEventHandler m_ServerConnectionLostDelegate;
        /// <summary>
        /// Reinit timer, created stopped; Provider_DDEOpenEvent arms it for a single shot and
        /// ReinitEventProcessor stops it again before rebuilding.
        /// </summary>
        private System.Threading.Timer m_oReinitTimer;
        private System.Threading.TimerCallback m_oReinitTimerDelegate;

        //Constructor and destructor
        private DocStorage()
        {
            // The handler resolves this assembly and the interop assembly while the provider is
            // built; it is removed again when the constructor ends. A failure is traced and
            // thrown on, so that no half-initialized storage is handed out.
            ResolveEventHandler rh = new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += rh;
            AppDomain.CurrentDomain.AssemblyResolve += rh;

            try
            {
                m_htDocuments = new Hashtable();
                // The provider gets the application name string and the static host window handle;
                // everything else in the constructor depends on this object.
                m_pProvider = new PWIntegratorNet.PWProvider("PW Revit", ApplicationHwnd);                    

                // create delegates
                m_DDEOpenDelegate = new PWIntegratorNet.PWProvider.DDEOpenEventHandler(Provider_DDEOpenEvent);
                m_ReferenceChangedDelegate = new PWProvider.ReferenceChangedEventHandler(Provider_ReferenceChanged);
                m_ServerConnectionLostDelegate = 
                    new PWIntegratorNet.PWProvider.ConnectionLostEventHandler(Provider_ServerConnectionLost);
                m_oReinitTimerDelegate = new System.Threading.TimerCallback(ReinitEventProcessor);
                // An infinite due time keeps the timer stopped until a reinit is requested.
                m_oReinitTimer = new System.Threading.Timer(m_oReinitTimerDelegate, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); 

                // Settings are loaded before Initialize, since the MappedDriveLetter getter falls
                // back to Configuration.MappedDriveLetter when the server has no letter.
                Configuration.Load();
                // The culture name comes from the provider, so this has to run after the provider
                // exists; an unknown name makes CultureInfo throw, which lands in the catch below
                // like any other failure.
                m_cultureInfo = new System.Globalization.CultureInfo(m_pProvider.CurrentWinCultureCode);
                LocalizedStrings.Culture = m_cultureInfo;
                
                // A false result from the provider's Initialize is turned into an exception so
                // that the Instance getter sees construction fail and leaves its field null.
                if (!Initialize())
                {
                    throw new ApplicationException("Unable to intialize document storage");
                }
            }catch(Exception ex)
            {
                Trace.WriteLine("Document storage initialization failed:" + ex.Message 
                    + " " + ex.StackTrace);
                throw;
            }
            finally
            {
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= rh;
                AppDomain.CurrentDomain.AssemblyResolve -= rh;
            }
        }

        // Reinit timer procedure
        private void ReinitEventProcessor(Object stateInfo)
        {
            // The timer is stopped first so it fires only once per request.
            m_oReinitTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // System.Threading.Timer callbacks run on a thread-pool thread, so this teardown and
            // rebuild run off the UI thread. The result of Initialize is not checked: if the
            // provider doesn't start again, the handlers stay unsubscribed and the state stays
            // cleared.
            Uninitialize();
            Initialize();
        }

        //Services
        private string m_sWorkDirPath = "";
        private RevitVer m_RevitVer = RevitVer.R2010;

        /// <summary>
        /// Starts the provider and, only if that works, subscribes the three provider handlers and
        /// resets the session state; on failure it returns false with nothing subscribed and the
        /// state as it was. It is run by the constructor and again after Uninitialize in the reinit
        /// timer.
        /// </summary>
        public bool Initialize()
        {
            if (!m_pProvider.Initialize())
            {
                return false;
            }

            m_pProvider.OpenFromPWEEvent += m_DDEOpenDelegate;
            m_pProvider.ReferenceChanged += m_ReferenceChangedDelegate;
            m_pProvider.ServerConnectionLost += m_ServerConnectionLostDelegate;
             
            // The reset leaves no documents, no cached working directory or drive letter and no
            // login, so the first IsConnected afterwards logs in and maps the drive again;
            // restarting the ID counter can't collide with old keys because the table is emptied
            // with it.
            m_htDocuments.Clear();
            m_sWorkDirPath = "";            
            m_lDocCounter = 0;            
            m_bIsConnected = false;
            m_loginWasPerformed = false;
            m_sMappedDriveLetter = "";

            return true;
        }
        /// <summary>
        /// Tears the session down in a set order: documents are closed and checked in while still
        /// logged in, the handlers are dropped, the drive letter is removed while the cached letter
        /// and working directory are still known, and only then the provider logs out and stops.
        /// Always returns true.
        /// </summary>
        public bool Uninitialize()
        {
            CloseAll();

            m_pProvider.OpenFromPWEEvent -= m_DDEOpenDelegate;
            m_pProvider.ReferenceChanged -= m_ReferenceChangedDelegate;
            m_pProvider.ServerConnectionLost -= m_ServerConnectionLostDelegate;
            
            // Only a session that reached the connected state has gone through the mapping step,
            // so only then is removal considered.
            if (m_bIsConnected)
            {
                // Try to remove mapping if there are no other Revit instances are running
                // to prevent incorrect behaviour of PW command line: it opens files
                // incorrecty when there are mapped drives by the same letter
                // that point to the different locations.
                bool bFound = false;
                foreach (Process p in Process.GetProcesses())
                {
                    // Any other process whose name contains "revit" keeps the mapping, since
                    // removing the letter would break that instance.
                    if (p.ProcessName.ToLower().Contains("revit") && p.Id != Process.GetCurrentProcess().Id)
                    {
                        
                        bFound = true;
                        break;
                    }                   
                }
                if (!bFound)
                {
                    // Removal goes through MapWorkDir, which reads WorkingDirectory and
                    // MappedDriveLetter; both are still cached here because the fields are cleared
                    // only at the end of this method.
                    MapWorkDir(false);
                }                
            }
                                    
            // Unlike the public Logout, this logs out whether or not a login was recorded.
            m_pProvider.Logout();
            m_pProvider.Uninitialize();

            m_sWorkDirPath = "";
            m_lDocCounter = 0;            
            m_bIsConnected = false;
            m_loginWasPerformed = false;
            m_sMappedDriveLetter = "";
            m_htDocuments.Clear();

            return true;
        }

        /// <summary>
        /// Raised from the documents' own events, each time with the local copy found by
        /// GetLocalCopyDoc, or null if there is none; see Document_WorksharedFileChanged and
        /// Document_WorksharedFileLocked.
        /// </summary>
        public event WorksharedFileChangedEventHandler WorksharedFileChanged;
        public event WorksharedFileLockedEventHandler WorksharedFileLocked;
        /// <summary>
        /// Raised from Provider_ReferenceChanged with the changed document's updated references as
        /// local paths.
        /// </summary>
        public event ReferencesChangedEventHandler ReferencesChanged;

        /// <summary>
        /// Lower-case extensions with their dot, mapped to a localized description; read only by
        /// GetOpenDialogFilterByPath, so only these extensions can be offered when a link is
        /// replaced.
        /// </summary>
        private Dictionary<string, string> m_htFileExtensions = new Dictionary<string, string>() {
          {".rvt",LocalizedStrings.RVTExt},
          {".dwg",LocalizedStrings.DWGExt},
          {".dxf",LocalizedStrings.DXFExt},
          {".dgn",LocalizedStrings.DGNExt},
          {".sat",LocalizedStrings.SATExt},
          {".skp",LocalizedStrings.SKPExt},  
          {".dwf",LocalizedStrings.DWFExt},  
          {".dwfx",LocalizedStrings.DWFxExt},             
          {".bmp",LocalizedStrings.BitmapFilesExt},
          {".jpg",LocalizedStrings.JPGExt},
          {".jpeg",LocalizedStrings.JPEGExt},
          {".png",LocalizedStrings.PNGExt},
          {".tif",LocalizedStrings.TIFFExt},
          {".ifc",LocalizedStrings.IFCDescr},
          {".ifczip",LocalizedStrings.IFCZipDescr},
          {".ifcxml",LocalizedStrings.IFCXMLDescr}
         };

        /// <summary>
        /// bCalledByServer is true when the event comes from the provider; oChangedDoc and
        /// oLocalCopyDoc may both be null when the master path matches no registered document.
        /// </summary>
        public delegate void ReferencesChangedEventHandler(DsDocument oChangedDoc, bool bCalledByServer, List<string> sUpdatedRefsPath, DsDocument oLocalCopyDoc);
        public delegate void WorksharedFileChangedEventHandler(DsDocument oChangedDoc, DsDocument oLocalCopyDoc);
        public delegate void WorksharedFileLockedEventHandler(DsDocument oChangedDoc, DsDocument oLocalCopyDoc, bool bIsLocked);

        /// <summary>
        /// Turns a provider reference change into the storage's ReferencesChanged event. While
        /// there are no subscribers nothing is done, not even the path lookups. Each updated
        /// reference ODMA ID is mapped to a local path and dropped when that path is empty; the
        /// master is found by its working-directory path, ignoring case.
        /// </summary>
        private void Provider_ReferenceChanged(object sender, string sMasterPath, List<string> sUpdatedRefsList)
        {
            if (ReferencesChanged != null)
            {
                List<string> sUpdatedRefsPathList = new List<string>(0);
                foreach (string sODMAID in sUpdatedRefsList)
                {
                    string sAppPath = m_pProvider.ODMAIDToLocalPath(sODMAID);
                    if (!string.IsNullOrEmpty(sAppPath))
                    {
                        sUpdatedRefsPathList.Add(sAppPath);
                    }
                }
                DsDocument oChangedDoc = GetDocumentByWorkDir(sMasterPath);
                DsDocument oLocalCopyDoc = null;
                if (oChangedDoc != null)
                {
                    oLocalCopyDoc = GetLocalCopyDoc(oChangedDoc);
                }
                // The event is raised even when no registered document matched, with null for both
                // documents.
                ReferencesChanged(oChangedDoc, true, sUpdatedRefsPathList, oLocalCopyDoc);
            }
        }

        /// <summary>
        /// Raised by Provider_DDEOpenEvent once a DsDocument for the requested server document is
        /// registered; the subscriber does the actual open in the host.
        /// </summary>
        public delegate void OpenDocFromPWEventHandler(Object sender, DsDocument oDoc);
        public event OpenDocFromPWEventHandler OpenDocFromPWEvent;
        public event EventHandler ValidateRibbonStateEvent;

        // Notify UI subscribers to do ribbon validation        
        public void ValidateRibbonState()
        {
            // Subscribers get the storage as sender and null event args.
            ValidateRibbonStateEvent(this, null);            
        }
        
        // This function invokes provider API to open document in "Out to Me" state
        // doing retries under MessageBox on failures to prevent exceptions that don't allow
        // ODMA event handling.
        public string OpenDocumentReadWriteWithRetry(string odmaid, ref bool bIsReadOnly, bool bSilent, 
                                                     ref bool bCancelled, bool forceWriteOpen)
        {
            // bIsReadOnly and bCancelled are passed by reference on every attempt, so after the
            // loop they hold what the provider set on the last try; forceWriteOpen is passed
            // through unchanged.
            string sLocalPath = "";
            // The prompt text is chosen once, from the read-only flag the caller passed in: true
            // picks the copy-out message, false the check-out message.
            string sFailAction = bIsReadOnly ? LocalizedStrings.CannotCopyOutDocumentWithRetry
                                             : LocalizedStrings.CannotCheckOutDocumentWithRetry;
            // The loop keeps retrying while the user picks Retry; Cancel returns an empty path.
            do {
                // The provider is always called with silent mode set, whatever bSilent is passed,
                // so errors come back as an empty path and are shown here instead.
                sLocalPath = m_pProvider.OpenDocumentReadWrite(odmaid, ref bIsReadOnly, true, 
						               ref bCancelled, forceWriteOpen);

                    // An empty path shows the Retry/Cancel box whether or not the provider
                    // reported a cancel; any answer other than Retry breaks out and returns the
                    // empty path, while a non-empty path ends the loop.
                    if (sLocalPath == "" && DialogResult.Retry != MessageBox.Show(Instance.AppWindow
                                                                                 , sFailAction
                                                                                 , LocalizedStrings.QuestionTitle
                                                                                 , MessageBoxButtons.RetryCancel
                                                                                 , MessageBoxIcon.Question))
                   {                
                       break;
                   }
		   
            }while (sLocalPath == ""); 
		
            return sLocalPath;
        }

        // event handler for 'ODOpenFromPWEEvenr' event
        private void Provider_DDEOpenEvent(object sender, PWIntegratorNet.PWProvider.OpenEventArgs e)
        {
            // Handles a request from the provider to open a document in the host, with three
            // outcomes: the user keeps integration off, so the file is opened natively and the
            // storage is rebuilt; the drive can't be mapped, so the file is opened natively and
            // the provider logs out; or a DsDocument is registered and OpenDocFromPWEvent is
            // raised.
            bool bIsReadOnly = false;
            bool bCancelled = false;
            string sLocalPath = "";
            DsDocument oOpenedDoc;

            if (!IntegrationEnabled)
            {
                // Answering No keeps integration off; Yes turns it on and falls through to the
                // normal path below.
                if (DialogResult.No == MessageBox.Show(Instance.AppWindow, LocalizedStrings.IntegrationDisabledQuestion, LocalizedStrings.QuestionTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                {
                    // Open in Revit native mode
                    if ((e.ReadOnly == false) || (e.ReadOnly == null && m_pProvider.IsOutToMe(e.OdmaID)))
                    {
                        // Read-write is chosen when the request says so, or when it says nothing
                        // and the document is already out to this user; e.ReadOnly is a nullable
                        // flag, so null and false are separate cases. Here forceWriteOpen is true.
                        sLocalPath = OpenDocumentReadWriteWithRetry(e.OdmaID, ref bIsReadOnly, true, ref bCancelled, true);
                    }
                    else
                    {
                        // Read-only copy; the second argument is the same permission-file flag
                        // OpenDocumentReadOnly passes on, false here.
                        sLocalPath = m_pProvider.OpenDocumentReadonly(e.OdmaID, false);
                    }

                    // Close PW document copy to not intercept Revit Native open
                    if (!string.IsNullOrEmpty(sLocalPath))
                    {
                        // The document is closed through the provider by its local path, looked up
                        // again from the ODMA ID.
                        m_pProvider.CloseDocument(m_pProvider.ODMAIDToLocalPath(e.OdmaID));
                    }
                    // reinitialize our document storage on next timeout to disable explorer integration 
                    m_oReinitTimer.Change(REINIT_DELAY_MS, System.Threading.Timeout.Infinite);
                    return;
                }
                // Setting this clears the provider's DMSOFF flag, see IntegrationEnabled.
                IntegrationEnabled = true;
            }
            
            // Initialize our document storage instance
            if (!m_bIsConnected)
            {
                // The drive is mapped directly, not through Login, so no provider Login call is
                // made here; m_loginWasPerformed is set separately below once the mapping works.
                m_bIsConnected = InitWorkDirMapping();
                if (!m_bIsConnected)
                {
                    // Open in Revit native mode
                    if ((e.ReadOnly == false) || (e.ReadOnly == null && m_pProvider.IsOutToMe(e.OdmaID)))
                    {
                        sLocalPath = OpenDocumentReadWriteWithRetry(e.OdmaID, ref bIsReadOnly, true, ref bCancelled, true);
                    }
                    else
                    {
                        // The returned path isn't kept on this branch; only bCancelled, still
                        // false unless the read-write call set it, decides whether the close below
                        // runs.
                        m_pProvider.OpenDocumentReadonly(e.OdmaID, false);
                    }
                    
                    if (!bCancelled)
                    {
                        // The server copy is closed so Revit's own open isn't intercepted.
                        m_pProvider.CloseDocument(m_pProvider.ODMAIDToLocalPath(e.OdmaID));
                    }

                    // Log out and Revit will open document with MSExchange
                    m_pProvider.Logout();
                    return;
                }
            }
            // Recording the login makes the public Logout act and lets IsLoggedIn report true;
            // Login also won't call the provider while this flag is set.
            m_loginWasPerformed = true;
            
            // Open Document
            if (e.ReadOnly != null)
            {
                bIsReadOnly = e.ReadOnly == true;
            }
            else
            {
                // Silently open as read-only if we already have this doc opened in Revit 
                // Revit doesn't support double opening (silent mode)                
                bIsReadOnly = m_pProvider.IsOutToMe(e.OdmaID);
            }

            // An ODMA ID that doesn't resolve to a local path ends the handler silently, without
            // registering a document or raising the event.
            sLocalPath = m_pProvider.ODMAIDToLocalPath(e.OdmaID);
            if (string.IsNullOrEmpty(sLocalPath))
            {
                return;
            }
            // The type comes from the lower-cased extension; an extension GetTypeByExtension
            // doesn't know yields DocType.Unknown, and that document is registered all the same.
            oOpenedDoc = CreateDSDocument( GetTypeByExtension(Path.GetExtension(sLocalPath).ToLower()));
            oOpenedDoc.WorkDirFilePath = sLocalPath;
            oOpenedDoc.DocumentODMAID = e.OdmaID; 
            oOpenedDoc.IsReadOnly = bIsReadOnly;
            oOpenedDoc.IsRemote = true;
            // The document is already in the table when the event fires, so a subscriber can find
            // it by ID or path.
            OpenDocFromPWEvent(this, oOpenedDoc);
        }
       
        /// <summary>
        /// Owner window for the message boxes; Login passes its Handle to the provider, so it must
        /// be set before the first IsConnected call.
        /// </summary>
        private System.Windows.Forms.IWin32Window m_AppWindow;

        public System.Windows.Forms.IWin32Window AppWindow
        {
            get { return m_AppWindow; }
            set { m_AppWindow = value; }
        }
        
        public System.Globalization.CultureInfo PWCulture
        {
            get { return m_cultureInfo; }
        }

        public RevitVer RevitVersion
        {
            get { return m_RevitVer; }
            set { m_RevitVer = value; }
        }

        /// <summary>
        /// Integration is on exactly when the provider's DMSOFF flag is off; the setter writes the
        /// inverse into the provider.
        /// </summary>
        public bool IntegrationEnabled
        {
            get { return !m_pProvider.DMSOFF; }
            set { m_pProvider.DMSOFF = !value; }
        }

        // Allows completely disable providers functionality. Used to disable    
        // PW providers documents processing (doesn't set collaboration file)
        public bool GeneralDMSOFF
        {
            get { return m_pProvider.GeneralDMSOFF; }
        }
        
        /// <summary>
        /// Set by a successful Login or by the open handler once mapping works; cleared by
        /// Initialize, Uninitialize and a lost connection.
        /// </summary>
        private bool m_loginWasPerformed = false;        
        
        public int DocumentCount
        {
            get
            {
                // Counts every registered document, read-only and permission documents included.
                return m_htDocuments.Count;
            }
        }

        
        /// <summary>
        /// Removes a document from the table only; nothing is sent to the server. A document that
        /// isn't disposed yet is still removed, after a warning, and an unknown ID is ignored.
        /// </summary>
        public void DeleteDocument(DsDocument oDoc)
        {
            if (!oDoc.Disposed)
            {
                Logger.WriteWarning("Not disposed document removed from storage");
            }
            if (m_htDocuments.Contains(oDoc.DocID))
            {                
                m_htDocuments.Remove(oDoc.DocID);
            }
        }

        /// <summary>
        /// Permission documents are deleted from the server before their central file.
        /// </summary>
        public void DeleteDocumentFromServer(DsDocument oDoc)
        {
            // Only a registered document is acted on. Its permission documents are deleted first,
            // each through this same method, so one that isn't registered itself is skipped; then
            // the list is emptied and the document is deleted on the server and removed from the
            // table.
            if (m_htDocuments.Contains(oDoc.DocID))
            {                
                foreach(DsDocument item in oDoc.PermissionDocs)
                {
                    DeleteDocumentFromServer(item);
                }
                oDoc.PermissionDocs.Clear();
                oDoc.DeleteFromServer();
                m_htDocuments.Remove(oDoc.DocID);
            }
        }

        /// <summary>
        /// Looks the document up by the host's window ID and closes it; the first match is used,
        /// nothing happens when none is registered, and the table entry stays.
        /// </summary>
        public void CloseDocument(IntPtr oAppID)
        {            
            DsDocument oDoc = GetDocumentByAppID(oAppID);
            if (oDoc != null)
            {
                oDoc.Close();
            }            
        }

        /// <summary>
        /// Case-insensitive prefix test against the drive letter, so "p:\x\a.dat" passes against
        /// "P:". Reading MappedDriveLetter may ask the server; if the letter is still empty, every
        /// path passes, since any string starts with the empty string.
        /// </summary>
        public bool IsPathStartsWithMapppedDrive(string sPath)
        {
            return sPath.ToLower().StartsWith(MappedDriveLetter.ToLower());
        }

        /// <summary>
        /// The path is handed to the provider as given, with no drive letter conversion.
        /// </summary>
        public bool IsDocumentExists(string sLocalPath)
        {
            return m_pProvider.IsDocumentExists(sLocalPath);
        }

        /// <summary>
        /// Win32 call that creates or removes a DOS device name; here the name is the drive letter
        /// and the target is the working directory.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);

        /// <summary>
        /// Win32 call that writes the target of a device name into the buffer and returns the
        /// number of characters stored, or zero on failure.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int lSize);

        /// <summary>
        /// Empty until MappedDriveLetter is first read. IsPWFile and the drive scan in
        /// PrepareFileForOpening test this field directly rather than the property, so until
        /// something has read the property they take the branch for an unknown letter.
        /// </summary>
        private string m_sMappedDriveLetter = "";

        /// <summary>
        /// Other code compares the letter with upper-case drive names such as "P:", without a
        /// backslash, so the value has to be in that form to match.
        /// </summary>
        private string MappedDriveLetter
        {
            get 
            {
                if (m_sMappedDriveLetter == "")
                {
                    // The letter comes from the data source first, then from local configuration;
                    // an empty result is fetched again next time.
                    m_sMappedDriveLetter = m_pProvider.GetDataSourceStringAttribute(PWRevitConst.PWRevitGUID, 1);
                }
                if(m_sMappedDriveLetter == ""){
                    Logger.WriteTrace("Mapping letter is not specified in database");
                    // Configuration was loaded in the constructor; an empty configured value
                    // leaves the letter empty, and the server is asked again on the next read.
                    m_sMappedDriveLetter = Configuration.MappedDriveLetter;
                    Logger.WriteTrace("Using mapping letter:" + m_sMappedDriveLetter);
                }
                return m_sMappedDriveLetter;
            }
        }

        /// <summary>
        /// Working directory as reported by the provider, cached once non-empty; an empty answer
        /// isn't cached. InitWorkDirMapping clears the cache after a failed mapping, as do
        /// Initialize and Uninitialize.
        /// </summary>
        private string WorkingDirectory
        {
            get 
            {
                if (m_sWorkDirPath == "")
                {
                    string sWorkDir = m_pProvider.GetWorkingDirectory();
                    if (sWorkDir != "")
                    {
                        m_sWorkDirPath = sWorkDir;
                    }
                }
                return m_sWorkDirPath; 
            }
        }

        private static DocStorage m_oInstance = null;

        /// <summary>
        /// Builds the storage on first read. A constructor failure is swallowed here: the getter
        /// returns null and the next read tries again, so callers have to expect null.
        /// </summary>
        public static DocStorage Instance
        {
            get
            {
                try
                {
                    if (m_oInstance == null)
                    {
                        m_oInstance = new DocStorage();
                    }
                }
                catch (Exception) {}

                return m_oInstance;
            }
        }

        /// <summary>
        /// Checks in writable server documents and then empties the table. Read-only, local and
        /// permission documents are only dropped; central files are waited on instead of checked
        /// in, and a check-in failure only shows a message. The copy of the values keeps the
        /// enumeration valid even if a document changes the table.
        /// </summary>
        public void CloseAll()
        {
            // The values are copied first because check-in may change the table during the loop.
            foreach (DsDocument oDoc in new ArrayList(m_htDocuments.Values))
            {
                if (!oDoc.IsReadOnly && oDoc.IsRemote && oDoc.DocType != DocType.Permission)
                {
                    if (oDoc.DocType == DocType.CentralFile)
                    {
                        // Central files are waited on, in 500 ms steps, until they are disposed,
                        // and never checked in here.
                        while(!oDoc.Disposed)
                        {
                            // Joining the current thread with a timeout can't end early, so this
                            // is a 500 ms sleep; the loop ends only when Disposed turns true.
                            System.Threading.Thread.CurrentThread.Join(500);
                        }
                    }
                    else 
                    {
                        // Any status other than OK shows the error with the document's host path,
                        // and the loop goes on with the next document.
                        switch (oDoc.CheckIn(false, false, true, false))
                        {
                            case ErrStatus.OK:
                                break;
                            default:
                                MessageBox.Show(Instance.AppWindow, string.Format(LocalizedStrings.CheckinError, oDoc.AppFilePath), LocalizedStrings.ErrorTitle);
                                break;
                        }
                    }
                }
            }
            // Documents whose check-in failed are dropped from the table too.
            m_htDocuments.Clear();
        }

        // Output Area
        public bool Logout()
        {
            // Logs out only when this storage recorded a login; otherwise it reports success
            // without calling the provider. The login flags are left as they are either way.
            if (m_loginWasPerformed)
            {
                return m_pProvider.Logout();
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Converts a working-directory path to the path the host sees on the mapped drive letter;
        /// an empty input returns empty. The prefix is removed by the length of WorkingDirectory
        /// alone, so the input must start with that directory.
        /// </summary>
        public string GetAppPath(string sWorkDirPath , DocType doctype)
        {
            string sAppPath = "";

            if (sWorkDirPath == "")
            {
                return sAppPath;
            }
            switch (doctype)
            {
                case DocType.Permission:
                    {
                        // get backup directory name and remove "CF$_"
                        sAppPath = MappedDriveLetter + sWorkDirPath.Remove(0, WorkingDirectory.Length);
                        string sFileName = Path.GetFileName(sAppPath);
                        // Permission work paths carry the central file's name and an underscore
                        // before the file name; this splits at the last underscore so
                        // "Model_perm.dat" maps to folder "Model_backup\" and file "perm.dat"
                        // under the same directory.
                        string sBackupFolder = sFileName.Substring(0, sFileName.LastIndexOf("_") + 1) + "backup\\";
                        // A name without any underscore gives LastIndexOf -1: the folder becomes
                        // just "backup\" and the file keeps its whole name, so "perm.dat" maps to
                        // "...\backup\perm.dat".
                        sFileName = sFileName.Substring(sFileName.LastIndexOf("_")+1, sFileName.Length - sFileName.LastIndexOf("_") - 1); 
                        // For the example above the result is "P:\dms00012\Model_backup\perm.dat".
                        sAppPath = Path.GetDirectoryName(sAppPath) + "\\" + sBackupFolder + sFileName; 
                    }
                    break;
                default:
                    {
                        // The work path must start with WorkingDirectory; its prefix is swapped
                        // for the drive letter, so "C:\pw\dms00012\a.rvt" with work dir "C:\pw"
                        // and letter "P:" becomes "P:\dms00012\a.rvt".
                        sAppPath = MappedDriveLetter + sWorkDirPath.Remove(0, WorkingDirectory.Length);
                    } 
                    break;
            }           
            return sAppPath;
        }

        /// <summary>
        /// Inverse of GetAppPath: turns a host path on the mapped drive back into a
        /// working-directory path; an empty input returns empty. The letter is removed by its
        /// length alone, so the input must start with it.
        /// </summary>
        public string GetWorkDirPath(string sAppPath, DocType doctype)
        {
            string sWorkDirPath = "";
	
            if (sAppPath == "")
            {
                return sWorkDirPath;
            }
            switch(doctype)
            {
                case DocType.Permission:
                    {
                        // get backup directory name and add "CF$_"
                        sWorkDirPath = WorkingDirectory + sAppPath.Remove(0, MappedDriveLetter.Length);
                        // If the directory holds no "_backup", LastIndexOf gives -1, the substring
                        // is empty and only the file name is returned.
                        string sBackupFolder = Path.GetDirectoryName(sWorkDirPath);
                        // Inverse of the permission case in GetAppPath: for
                        // "...\Model_backup\perm.dat" the directory is cut just after "Model_",
                        // giving "...\Model_perm.dat".
                        sWorkDirPath = sBackupFolder.Substring(0, sBackupFolder.LastIndexOf("_backup") + 1) + Path.GetFileName(sWorkDirPath);
                    }
                    break;
                default:
                    {
                        // The app path must start with the mapped drive letter; its prefix is
                        // swapped for WorkingDirectory, the inverse of GetAppPath.
                        sWorkDirPath = WorkingDirectory + sAppPath.Remove(0, MappedDriveLetter.Length);
                    }
                    break;
            }           
            return sWorkDirPath;
        }

        /// <summary>
        /// Adds the drive letter mapping when bMap is true and removes it when false; both need a
        /// known working directory, otherwise false. Adding first asks Windows for the letter's
        /// current target: a target containing the working directory counts as already mapped and
        /// returns true without redefining, a different non-empty target is a conflict and returns
        /// false, and no target or a failed query leads to DefineDosDevice.
        /// </summary>
        private bool MapWorkDir(bool bMap)
        {
            if (WorkingDirectory == "")
            {
                return false;
            }
            uint dwDrvFlags = 0;
            if (bMap)
            {
                dwDrvFlags = DDD_ADD_DEFINITION;
            }
            else
            {
                dwDrvFlags = DDD_REMOVE_DEFINITION;
            }

            if (bMap)
            {
                // Room for 255 characters, the same size passed to QueryDosDevice.
                StringBuilder sb = new StringBuilder(255);
                
                // query existing mapping                
                if (0 != QueryDosDevice(MappedDriveLetter, sb, 255))
                {
                    string sCurMapping = sb.ToString().ToUpper();
                    // Both sides are upper-cased and forward slashes are turned into backslashes
                    // before the substring test; for work dir "c:/pw" the test looks for "C:\PW"
                    // in a target such as "\??\C:\PW\".
                    string sWorkDir = WorkingDirectory.ToUpper().Replace("/", "\\");

                    if(sCurMapping != "")
                    {
                        if(-1 == sCurMapping.IndexOf(sWorkDir))
                        {
                            // exiting mapping is in conflict
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }

            // Removal also comes here, without the query above; the target gets a trailing
            // backslash.
            return DefineDosDevice(dwDrvFlags, MappedDriveLetter, WorkingDirectory + "\\");
        }

        /// <summary>
        /// Source of DocIDs; see CreateDSDocument.
        /// </summary>
        private long m_lDocCounter = 0;

        /// <summary>
        /// Creates, wires and registers a document of the given type; every DsDocument in the table
        /// comes from here. Callers fill in the paths, ODMA ID and flags afterwards, and AppID
        /// stays zero until the host sets it.
        /// </summary>
        public DsDocument CreateDSDocument(DocType doctype)
        {
            DsDocument oDoc = new DsDocument(m_pProvider, doctype);
            
            // IDs start at 1 and only grow until Initialize or Uninitialize resets the counter.
            oDoc.DocID = ++m_lDocCounter;
            oDoc.AppID = IntPtr.Zero;
            oDoc.WorksharedFileChanged += new DsDocument.WorksharedFileChangedEventHandler(Document_WorksharedFileChanged);
            oDoc.WorksharedFileLocked += new DsDocument.WorksharedFileLockedEventHandler(Document_WorksharedFileLocked);

            // Hashtable.Add throws on a duplicate key; that can't happen here because the counter
            // only rises and is reset only together with clearing the table.
            m_htDocuments.Add(oDoc.DocID, oDoc);
            
            return oDoc;
        }
        
        /// <summary>
        /// Forwards a document's change to WorksharedFileChanged along with its local copy; when no
        /// one subscribes, the local-copy lookup is skipped.
        /// </summary>
        private void Document_WorksharedFileChanged(DsDocument oChangedDoc)
        {
            if (WorksharedFileChanged != null)
            {
                WorksharedFileChanged(oChangedDoc, GetLocalCopyDoc(oChangedDoc));
            }
        }

        /// <summary>
        /// Same as Document_WorksharedFileChanged, passing the lock state through.
        /// </summary>
        private void Document_WorksharedFileLocked(DsDocument oChangedDoc, bool bIsLocked)
        {
            if (WorksharedFileLocked != null)
            {
                WorksharedFileLocked(oChangedDoc, GetLocalCopyDoc(oChangedDoc), bIsLocked);
            }
        }
        
        /// <summary>
        /// Creates a new document on the server from a working-directory path and registers it. It
        /// needs a connection, which may trigger a login, and returns null without one. The type
        /// code sent is 0 for permission documents and -1 otherwise; an empty ODMA ID returns null.
        /// Only permission and RevitType documents get a DsDocument; for other types the server
        /// call has run but null is returned.
        /// </summary>
        internal DsDocument CreateDocument(string sWorkDirPath, DocType doctype)
        {
            if (!IsConnected())
            {
                return null;
            }
	        DsDocument oRetDoc = null;
            int iPWDocType = -1;
            if (DocType.Permission == doctype)
            {
                iPWDocType = 0;
            }
            string sDocumentODMAID = m_pProvider.CreateDocument(sWorkDirPath, iPWDocType);
            if (sDocumentODMAID != "")
            {
                Logger.WriteTrace("Document from: " + sWorkDirPath + " is created as " + sDocumentODMAID);
                switch (doctype)
                {
                    case DocType.Permission:
                    case DocType.RevitType:
                        {
                            oRetDoc = CreateDSDocument(doctype);
                            // New, writable and remote; the working-directory path is stored as
                            // given, not converted.
                            oRetDoc.IsNew = true;
                            oRetDoc.IsReadOnly = false;
                            oRetDoc.IsRemote = true;
                            oRetDoc.DocumentODMAID = sDocumentODMAID;
                            oRetDoc.WorkDirFilePath = sWorkDirPath;
                        }
                        break;
                    default:
                        break;
                }
            }
            return oRetDoc;
        }

        /// <summary>
        /// Case-insensitive match on the host path; first match or null.
        /// </summary>
        public DsDocument GetDocumentByAppPath(string sAppFilePath)
        {
            foreach (DsDocument oDoc in m_htDocuments.Values)
            {
                if (oDoc.AppFilePath.ToUpper() == sAppFilePath.ToUpper())
                {
                    return oDoc;
                }
            }
            return null;
        }

        /// <summary>
        /// True when a document open in the host has this path, or when a local copy open in the
        /// host has a central file with this path; documents not open in the host never count.
        /// </summary>
        public bool IsDocumentOpenedInApp(string sAppFilePath)
        {
            foreach (DsDocument oDoc in m_htDocuments.Values)
            {
                if(oDoc.IsOpenInRevit)
                {
                    if (oDoc.AppFilePath.ToUpper() == sAppFilePath.ToUpper())
                    {
                        return true;
                    }
                    if (oDoc.DocType == DocType.LocalCopy && oDoc.CentralFile != null)
                    {
                        if (oDoc.CentralFile.AppFilePath.ToUpper() == sAppFilePath.ToUpper())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive match on the working-directory path; first match or null.
        /// </summary>
        internal DsDocument GetDocumentByWorkDir(string sWorkDirFilePath)
        {
            foreach (DsDocument oDoc in m_htDocuments.Values)
            {
                if (oDoc.WorkDirFilePath.ToUpper() == sWorkDirFilePath.ToUpper())
                {
                    return oDoc;
                }
            }
            return null;
        }

        /// <summary>
        /// Direct table lookup. The key is boxed as a long, which matters: a Hashtable would not
        /// match an int key of the same value.
        /// </summary>
        public DsDocument GetDocumentByID(long lDocID)
        {
            if (m_htDocuments.Contains(lDocID))
            {
                return (DsDocument)m_htDocuments[lDocID];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Compares window IDs exactly. IntPtr.Zero matches the first document whose AppID was
        /// never set, since CreateDSDocument starts every document at zero.
        /// </summary>
        public DsDocument GetDocumentByAppID(IntPtr oAppID)
        {
            foreach (DsDocument oDoc in m_htDocuments.Values)
            {
                if (oDoc.AppID == oAppID)
                {
                    return oDoc;
                }
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match on the ODMA ID, unlike the path lookups.
        /// </summary>
        internal DsDocument GetDocumentByODMAID(string ODMAID)
        {
            foreach (DsDocument oDoc in m_htDocuments.Values)
            {
                if (oDoc.DocumentODMAID == ODMAID)
                {
                    return oDoc;
                }
            }
            return null;
        }

        /// <summary>
        /// Asks each registered document to refresh its polling intervals.
        /// </summary>
        public void UpdatePollingIntevalsForAllDocuments()
        {
            foreach (DsDocument oDoc in m_htDocuments.Values)
            {
                oDoc.UpdatePollingIntervals();
            }
        }

        /// <summary>
        /// Resolves the ODMA ID from the working-directory path, then copies the document out
        /// read-only. The ID is written back even when the open then fails; an unknown path returns
        /// false and leaves sLocalPath untouched.
        /// </summary>
        public bool OpenDocumentReadOnly(string sWorkDirFilePath, ref string sLocalPath, ref string sDocumentODMAID, bool bIsPermissionFile)
        {
            sDocumentODMAID = m_pProvider.LocalPathToODMAID(sWorkDirFilePath);
            if (sDocumentODMAID == "")
            {
                return false;
            }
            sLocalPath = m_pProvider.OpenDocumentReadonly(sDocumentODMAID, bIsPermissionFile);
            if (sLocalPath != "")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Like OpenDocumentReadOnly, but for a check-out. bIsReadOnly is cleared first and the
        /// provider may set it when only read-only access was possible, which the caller then has
        /// to check. forceWriteOpen is false here, unlike in the open handler's retries.
        /// </summary>
        internal bool OpenDocumentReadWrite(string sWorkDirFilePath, ref string sLocalPath, ref string sDocumentODMAID, ref bool bIsReadOnly, bool bSilent, ref bool bCancelled)
        {
            bIsReadOnly = false;
            sDocumentODMAID = m_pProvider.LocalPathToODMAID(sWorkDirFilePath);
            if (sDocumentODMAID == "")
            {
                return false;
            }
            sLocalPath = m_pProvider.OpenDocumentReadWrite(sDocumentODMAID, ref bIsReadOnly, bSilent, ref bCancelled, false);
            if (sLocalPath != "")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Tells the caller whether a host path may belong to the server mapping: OpenFromDisk for
        /// a UNC path or a path judged local, OK otherwise. A relative path makes the Uri
        /// constructor throw. Drives are tried in order and the first one whose name prefixes the
        /// path decides, except that with no known letter a drive that isn't a device mapping is
        /// skipped; when no drive decides, OK is returned.
        /// </summary>
        public ErrStatus IsPWFile(string sFilePath)
        {
            Uri oUri = new Uri(sFilePath);

            // check if this is a UNC path
            if (!string.IsNullOrEmpty(oUri.Authority))
            {
                return ErrStatus.OpenFromDisk;
            }

            foreach (DriveInfo item in DriveInfo.GetDrives())
            {
                string sDrive = item.Name.ToUpper();
                // Drive names come as "X:\"; the backslash is dropped so prefixes compare as "X:".
                sDrive = sDrive.Remove(sDrive.Length - 1);

                if (sFilePath.ToUpper().StartsWith(sDrive))
                {
                    if (m_sMappedDriveLetter == "")
                    {                        
                        // check that path contains pattern \dmsXXXXX\...\file 
                        // or \dXXXXXXX\...\file because other drives are not mapped for PW                 
                        string sPattern = @"^.+\\((dms\d{5})|(d\d{7}))(\\ver\d{5})?\\[^\\]+$";
                        // The pattern wants the file directly inside a folder named "dms" plus
                        // five digits or "d" plus seven digits, or inside a "ver" plus five digits
                        // folder right below it; "X:\w\dms01234\ver00002\a.rvt" matches,
                        // "X:\w\dms01234\sub\a.rvt" does not.
                        Regex oRegEx = new Regex(sPattern, RegexOptions.IgnoreCase);

                        if(!oRegEx.IsMatch(sFilePath))
                        {
                            // current drive path doesn't contain PW specific directories
                            return ErrStatus.OpenFromDisk;
                        }

                        StringBuilder sbTarget = new StringBuilder(255);
                        // A zero return, meaning no target, skips the drive just like a drive that
                        // isn't a mapping.
                        if (QueryDosDevice(sDrive, sbTarget, 255) != 0)
                        {                            
                            // Target is \??\ for disks but \Device\Mup for UNC
                            if (sbTarget.ToString().StartsWith(@"\??\"))
                            {
                                return ErrStatus.OK;
                            }
                        }
                        
                        // Current driver is not mapped remote drive continue with other drives
                        continue;
                    }
                    else
                    {
                        // Once a letter is known, only paths on that letter are server files.
                        return m_sMappedDriveLetter == sDrive ? ErrStatus.OK : ErrStatus.OpenFromDisk;
                    }
                }
            }

            // There is no PW mapping
            return ErrStatus.OK;
        }

       
        /// <summary>
        /// Turns a host path into an opened, registered server document, or tells the caller to
        /// open from disk. The drive scan mirrors IsPWFile but can only reject: a UNC path, a path
        /// failing the pattern while the letter is unknown, a device-mapped drive with no login, or
        /// a drive other than the known letter all give OpenFromDisk. After that the path must lie
        /// on MappedDriveLetter; it is converted to a working-directory path and opened read-only
        /// or checked out, and oDoc is assigned only on OK.
        /// </summary>
        public ErrStatus PrepareFileForOpening(string sFilePath, DocType docType, ref DsDocument oDoc, bool bSilent,
                                                                        bool bAsReadOnly, bool bCheckoutRequired)
        {
            Uri oUri = new Uri(sFilePath);
            
            // check if this is a UNC path
            if (!string.IsNullOrEmpty(oUri.Authority))
            {
                return ErrStatus.OpenFromDisk;
            }

            foreach (DriveInfo item in DriveInfo.GetDrives())
            {
                string sDrive = item.Name.ToUpper();
                sDrive = sDrive.Remove(sDrive.Length - 1);
                
                if (sFilePath.ToUpper().StartsWith(sDrive))
                {
                    if (m_sMappedDriveLetter == "")
                    {                        
                        // check that path contains pattern \dmsXXXXX\...\file 
                        // or \dXXXXXXX\...\file because other drives are not mapped for PW                 
                        string sPattern = @"^.+\\((dms\d{5})|(d\d{7}))(\\ver\d{5})?\\[^\\]+$";
                        Regex oRegEx = new Regex(sPattern, RegexOptions.IgnoreCase);

                        if(!oRegEx.IsMatch(sFilePath))
                        {
                            // current drive path doesn't contain PW specific directories
                            return ErrStatus.OpenFromDisk;
                        }

                        StringBuilder sbTarget = new StringBuilder(255);
                        if (QueryDosDevice(sDrive, sbTarget, 255) != 0)
                        {                            
                            // Target is \??\ for disks but \Device\Mup for UNC
                            if (sbTarget.ToString().StartsWith(@"\??\"))
                            {
                                // A mapped drive with no login means the file is opened from disk.
                                if(!IsConnected())
                                {
                                    // PW Mapping exists. Login to PW failed
                                    // Document should be opened from the disk
                                    return ErrStatus.OpenFromDisk;
                                }
                            }
                        }
                        
                        // Current driver is not mapped remote drive continue with other drives
                        continue;
                    }
                    else
                    {
                        if (m_sMappedDriveLetter != sDrive)
                        {
                            return ErrStatus.OpenFromDisk;
                        }
                    }
                }
            }
 
            // Open Document from Interceptor
            if (!IsConnected())
            {
                return ErrStatus.OpenFromDisk;
            }

            // Only paths under the mapped letter are opened through the server.
            if (!sFilePath.ToUpper().StartsWith(MappedDriveLetter + "\\"))
            {
                return ErrStatus.OpenFromDisk;
            }

            // The conversion keeps the caller's casing; the prefix test above compared an
            // upper-cased path with the letter as stored, so the letter has to be upper-case for a
            // path to get this far.
            string sWorkDirFilePath = GetWorkDirPath(sFilePath, docType);
            string sLocalPath = "";
            string sDocumentODMAID = "";
            bool isReadOnly = bAsReadOnly;
            bool bCancelled = false;

            if (sWorkDirFilePath == "")
            {
                return ErrStatus.Fail;
            }
            // isReadOnly starts as the requested mode; only the check-out path may change it, when
            // the provider can grant only read-only access.
            bool bSucceeded = false;
            if (bAsReadOnly)
            {
                bSucceeded = OpenDocumentReadOnly(sWorkDirFilePath, ref sLocalPath, ref sDocumentODMAID, false);
            }
            else
            {
                // The check-out honours bSilent, and a cancel reported here is returned as Cancel
                // right away.
                bSucceeded = OpenDocumentReadWrite(sWorkDirFilePath, ref sLocalPath, ref sDocumentODMAID, ref isReadOnly, bSilent, ref bCancelled);
                if (!bSucceeded) 
                {
                    if (bCancelled)
                    {
                        // Cancelled during document opening
                        return ErrStatus.Cancel;
                    }
                }
            }
            if (!bSucceeded)
            {
                return bCancelled ? ErrStatus.Cancel : ErrStatus.Fail;
            }
            if (isReadOnly)
            {
                // A silent read-write request that could only be met as read-only is a failure,
                // since no dialog can ask the user.
                if (bSilent && !bAsReadOnly)
                {
                    // Required open as RW but this is impossible (silent)
                    return ErrStatus.Fail;
                }
                //open file as read only
            }

            // The ODMA ID is looked up again from the local path the provider returned rather than
            // taken from the open call.
            oDoc = CreateDSDocument(docType);
            oDoc.WorkDirFilePath = sLocalPath;
            oDoc.DocumentODMAID = m_pProvider.LocalPathToODMAID(sLocalPath);
            oDoc.IsReadOnly = isReadOnly;
            oDoc.IsRemote = true;

            return ErrStatus.OK;
        }

        /// <summary>
        /// Opens a central file silently for check-out, then loads its permission documents and
        /// starts polling. If loading the permission documents fails the result is Fail, while the
        /// central document stays registered by PrepareFileForOpening.
        /// </summary>
        public ErrStatus PrepareCentralFileForOpening(string sCentralFilePath, ref DsDocument oCentralDoc, bool bCheckoutRequired)
        {           
            ErrStatus retVal = PrepareFileForOpening(sCentralFilePath, DocType.CentralFile, ref oCentralDoc, true, false, bCheckoutRequired);
            
            if (retVal == ErrStatus.OK)
            {
                if (!oCentralDoc.InitializePermissionDocuments(false))
                {
                    return ErrStatus.Fail;
                }
                // Polling starts only once the permission documents are in place.
                oCentralDoc.StartPolling(true);
            }
            return retVal;
        }

        /// <summary>
        /// Cheap once connected. While disconnected each call goes to Login, which may talk to the
        /// server and show the mapping error box, so the dialog methods that begin with this check
        /// can block on the user.
        /// </summary>
        public bool IsConnected()
        {
            if (!m_bIsConnected)
            {
                // Login is tried again on every call until it succeeds.
                m_bIsConnected = Login();
            }
            return m_bIsConnected;
        }

        private bool m_bIsConnected = false; 
        
        /// <summary>
        /// Logs in and maps the drive as one unit: succeeded is true only when both work. When a
        /// login is already recorded it returns false without calling the provider; IsConnected
        /// only calls it while m_bIsConnected is false.
        /// </summary>
        private bool Login()
        {
            bool succeeded = false;
            if (!m_loginWasPerformed)
            {                
                // Login is attempted only if no earlier login succeeded; a lost connection clears
                // that flag.
                if (m_pProvider.Login(AppWindow.Handle))
                {
                    Logger.WriteTrace("Revit integration logged in to PW");

                    succeeded = InitWorkDirMapping();

                    // Mapping failure undoes the login, so a session is never left without a drive
                    // mapping.
                    if(!succeeded)
                    {
                        m_pProvider.Logout();
                    }
                }
                // A failed attempt leaves the flag false, so the next IsConnected tries the whole
                // sequence again.
                m_loginWasPerformed = succeeded;
            }
            return succeeded;
        }

        /// <summary>
        /// Prepares the provider for integration and makes sure the drive letter points at the
        /// working directory. An empty working directory returns false without any message. The
        /// progress bar and document cache settings are applied before mapping and stay applied
        /// when mapping fails.
        /// </summary>
        private bool InitWorkDirMapping()
        {
            if (WorkingDirectory == "")
            {
                return false;
            }

            m_pProvider.DisableProgressBar();

            m_pProvider.EnableDocumentCache(true);

            if (MapWorkDir(true))
            {
                return true;               
            }

            // The message names the letter that couldn't be mapped, whether another target already
            // uses it or DefineDosDevice failed.
            MessageBox.Show(Instance.AppWindow, string.Format(LocalizedStrings.DriveMappingFail, MappedDriveLetter), LocalizedStrings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);

            // The cached working directory is cleared so the next attempt asks the provider again.
            m_sWorkDirPath = "";
            return false;
        }
        /// <summary>
        /// Lets the user pick several server files at once and returns their host paths on the
        /// mapped letter; nothing is registered. sListLocalPath is always assigned and is empty on
        /// every non-OK result. A selection holding any file with a wrong extension is rejected
        /// whole: the user is warned and the dialog opens again.
        /// </summary>
        public ErrStatus LoadMultipleFamilyDialog(out List<string> sListLocalPath, string sDialogTitle, string sFileDialogFilters)
        {
            sListLocalPath = new List<string>();

            if (!IsConnected())
            {
                return ErrStatus.OpenFromDisk;
            }

            List<string> sListValidExt = new List<string>(0);
            // Turns the host's filter string into the provider's form and collects the allowed
            // extensions; see ParseOpenFileDialogFilters for an example.
            string sPWFileDialogFilter = ParseOpenFileDialogFilters(sFileDialogFilters, ref sListValidExt);

            if (string.IsNullOrEmpty(sPWFileDialogFilter))
            {
                return ErrStatus.OpenFromDisk;
            }

            string sAllSelectedFiles = "";
            bool bSelectedFromDisk;
            bool bSelectionIsRejected;

            do
            {
                sAllSelectedFiles = "";
                bSelectedFromDisk = false;
                // Paths from a rejected selection are thrown away before the dialog is shown
                // again.
                sListLocalPath.Clear();

                // show file dialog in the browse mode because we need to open many files
                sAllSelectedFiles = m_pProvider.SelectAndOpenDocuments(ref bSelectedFromDisk, sDialogTitle, sPWFileDialogFilter);

                if (bSelectedFromDisk)
                {
                    return ErrStatus.OpenFromDisk;
                }

                // A null or empty return means the user cancelled.
                if (sAllSelectedFiles == null || sAllSelectedFiles == "")
                {
                    return ErrStatus.Cancel;
                }

                // The provider returns selected paths joined by '|'; empty entries are skipped.
                string[] sSelectedFiles = sAllSelectedFiles.Split('|');
                bSelectionIsRejected = false;

                string sSelectedFileExt;

                foreach (string item in sSelectedFiles)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        // check that selected file have valid extension (it may not be valid if 
                        // server settigns is set to *.*)
                        sSelectedFileExt = System.IO.Path.GetExtension(item).ToLower();

                        if (!sListValidExt.Contains(sSelectedFileExt))
                        {
                            MessageBox.Show(Instance.AppWindow, LocalizedStrings.WrongFileExtMsg, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            bSelectionIsRejected = true;
                            break;
                        }
                        // The first two characters, the drive of the returned path, are replaced
                        // by the mapped drive letter.
                        sListLocalPath.Add(MappedDriveLetter + item.Substring(2));
                    }
                }
            } while (bSelectionIsRejected);

            return ErrStatus.OK;
        }

        /// <summary>
        /// Builds a one-entry filter in the host's "Description (*.ext)" form from a file's
        /// extension and adds that extension to alValidExt. An extension missing from
        /// m_htFileExtensions returns empty and adds nothing; for ".dwg" the result is the DWG
        /// description followed by " (*.dwg)".
        /// </summary>
        private string GetOpenDialogFilterByPath(string sFilePath, ref List<string> alValidExt)
        {
            string sFilters = "";

            string sExt = Path.GetExtension(sFilePath).ToLower();

            if (m_htFileExtensions.ContainsKey(sExt))
            {
                // In the host's form, which SelectReferenceToAttach parses
                sFilters = m_htFileExtensions[sExt] + " (*" + sExt + ")";
                alValidExt.Add(sExt);
            }
            
            return sFilters;
        }

        /// <summary>
        /// Lets the user pick a server file to replace an existing link, offering only the link's
        /// own extension; an extension outside m_htFileExtensions returns Cancel. The master path
        /// is converted with DocType.CADLink, which takes the plain prefix swap, and the new
        /// document's type comes from the replaced link's extension.
        /// </summary>
        public ErrStatus SelectLinkToReplace(ref DsDocument oLinkDoc, string sMasterDocPath, string sLinkPathToReplace, string sDocumentToHighlightOdmaId)
        {
            if (!IsConnected())
            {
                return ErrStatus.OpenFromDisk;
            }

            List<string> sListValidExt = new List<string>(0);
            string sPWFileDialogFilter = GetOpenDialogFilterByPath(sLinkPathToReplace, ref sListValidExt);

            if (string.IsNullOrEmpty(sPWFileDialogFilter))
            {
                return ErrStatus.Cancel;
            }

            // Disable open from disk to force opening via PW
            m_pProvider.EnableOpenFromDiskBtn(false);
            {
                // bIsImport is false here, so SelectReferenceToAttach refuses the master file
                // itself as the new link.
                return SelectReferenceToAttach(GetWorkDirPath(sMasterDocPath, DocType.CADLink), ref oLinkDoc, GetTypeByExtension(Path.GetExtension(sLinkPathToReplace).ToLower()),
                                               false, LocalizedStrings.SelectLinkTitle, sPWFileDialogFilter, sDocumentToHighlightOdmaId);
            }
        }

        /// <summary>
        /// Converts the host's filter list, items separated by ';' and extensions inside an item by
        /// ',', into the provider's "description|patterns|...||" form, and adds each accepted
        /// extension, lower-case with its dot, to alValidExt. For "Families (*.rfa);All (*.*)" the
        /// output is "Families (*.rfa)|*.rfa||" and alValidExt gets ".rfa". An empty input, or one
        /// that yields no extension, returns empty.
        /// </summary>
        private string ParseOpenFileDialogFilters(string sOriginalFileFilters, ref List<string> alValidExt)
        {
            string sOutputFilter = "";

            if (string.IsNullOrEmpty(sOriginalFileFilters))
            {
                return sOutputFilter;
            }

            char[] cType = new char[] { ',', ';' };

            string[] sFilters = sOriginalFileFilters.Split(';');
            foreach (string item in sFilters)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    sOutputFilter += item + "|";
                    // After the split on ';' an item holds no ';', so in effect only ',' splits
                    // it: "CAD (*.dwg, *.dxf)" gives the pieces "CAD (*.dwg" and " *.dxf)".
                    string[] sSingleExts = item.Split(cType);
                 
                    List<string> sUniqueExts = new List<string>(0);

                    foreach (string sSingleExt in sSingleExts)
                    {
                        if (!string.IsNullOrEmpty(sSingleExt))
                        {
                            int iPos = 0;
                            int iEndPos = 0;
                            string sCurExt = "";
                            
                            // The pattern runs from the first "*." to the next ")" or the end of
                            // the piece; a piece without "*." is taken from its start, so a bare
                            // "rvt" later becomes "*.rvt".
                            iPos = sSingleExt.IndexOf("*.", iPos);
                            if(iPos < 0)
                                iPos = 0;
                            
                            iEndPos = sSingleExt.IndexOf(")", iPos);
                            if(iEndPos < 0)
                                iEndPos = sSingleExt.Length;
                            sCurExt = sSingleExt.Substring(iPos, iEndPos - iPos);
                            
                            sCurExt = sCurExt.Trim().ToLower();

                            // remove filter *.* so that there is no possibility to 
                            // select a file with the same name but different extension
                            if ("*.*" == sCurExt)
                            {
                                // A "*.*" entry removes the whole filter item already appended to
                                // the output, plus its "|" separator, so files with other
                                // extensions can't be picked.
                                sOutputFilter = sOutputFilter.Substring(0, sOutputFilter.Length - (item.Length + 1));
                                continue;
                            }

                            if (!sCurExt.StartsWith(@"*."))
                            {
                                if (sCurExt.StartsWith(@"."))
                                {
                                    sCurExt = "*" + sCurExt;
                                }
                                else
                                {
                                    sCurExt = "*." + sCurExt;
                                }
                            }
                            // add savely to all these lists
                            if (!alValidExt.Contains(sCurExt.Substring(1)))
                            {
                                alValidExt.Add(sCurExt.Substring(1));
                            }
                            // sUniqueExts is per item, so a repeated extension appears once in
                            // that item's pattern list, while alValidExt is shared across all
                            // items.
                            if (!sUniqueExts.Contains(sCurExt.Substring(1)))
                            {
                                sUniqueExts.Add(sCurExt.Substring(1));
                                sOutputFilter += sCurExt + ";";
                            }
                        }
                    }
                    // Drops the trailing ";" after the last extension before closing the item with
                    // "|".
                    sOutputFilter = sOutputFilter.Substring(0, sOutputFilter.Length - 1);
                    // When an item's only extension was "*.*", the item and its "|" were already
                    // cut, so the trim above removes the previous item's closing "|" and this line
                    // puts it back, leaving the output as it was before that item.
                    sOutputFilter += "|";
                }
            }
            if (!string.IsNullOrEmpty(sOutputFilter))
            {
                // A second "|" ends the whole list, giving the trailing "||".
                sOutputFilter += "|";
            }

            // If no usable extension was found the filter is returned empty, and callers then fall
            // back to opening from disk.
            if (alValidExt.Count == 0)
            {
                sOutputFilter = "";
            }
            return sOutputFilter;
        }

        /// <summary>
        /// Shows the provider's open dialog, or its copy-out dialog when bReadOnly is set, until
        /// the user picks a file with an allowed extension, cancels or chooses disk. The open
        /// dialog can change bReadOnly by reference, which then picks the dialog for any later
        /// round and sets the new document's flag. A document manager failure and a wrong extension
        /// both show a message and repeat; a wrongly picked file is closed through the provider
        /// first.
        /// </summary>
        public ErrStatus OpenFileDialog(ref DsDocument oDoc, bool bReadOnly, string sDialogTitle, string sFileDialogFilters)
        {
            if (!IsConnected())
            {
                return ErrStatus.OpenFromDisk;
            }

            List<string> sListValidExt = new List<string>(0);
            string sPWFileDialogFilter = ParseOpenFileDialogFilters(sFileDialogFilters, ref sListValidExt);

            if (string.IsNullOrEmpty(sPWFileDialogFilter))
            {
                return ErrStatus.OpenFromDisk;
            }

            string sSelectedFilePath;

            while (true)
            {
                sSelectedFilePath = "";
                bool bSelectedFromDisk = false;
                bool bOpenFromDocMgrFailed = false;
                bool bOpenDialogSucceeded = false;

                if (bReadOnly)
                {
                    bOpenDialogSucceeded = m_pProvider.CopyOutFileDialog(ref sSelectedFilePath, ref bSelectedFromDisk, sDialogTitle, sPWFileDialogFilter);
                }
                else
                {
                    bOpenDialogSucceeded = m_pProvider.OpenDocumentDialog(ref sSelectedFilePath, ref bReadOnly, ref bSelectedFromDisk, sDialogTitle, sPWFileDialogFilter, ref bOpenFromDocMgrFailed);
                }

                if (bOpenFromDocMgrFailed)
                {
                    MessageBox.Show(Instance.AppWindow, bReadOnly ? LocalizedStrings.CannotOpenSelectedDocument : LocalizedStrings.CannotCheckOutSelectedDocument
                                                                  , LocalizedStrings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    continue;
                }

                if (bOpenDialogSucceeded)
                {
                    if (bSelectedFromDisk)
                    {
                        return ErrStatus.OpenFromDisk;
                    }

                    // check that selected file have valid extension (it may not be valid if server settigns is set to *.*)
                    if (sListValidExt.Contains(Path.GetExtension(sSelectedFilePath).ToLower()))
                    {
                        // Valid file extension
                        break;
                    }
                    else
                    {
                        MessageBox.Show(Instance.AppWindow, LocalizedStrings.WrongFileExtMsg, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        m_pProvider.CloseDocument(sSelectedFilePath);
                    }
                }
                else
                {
                    return ErrStatus.Cancel;
                }

            }

            // The type comes from the picked file's extension, not from the filter the caller
            // gave.
            oDoc = CreateDSDocument(GetTypeByExtension(Path.GetExtension(sSelectedFilePath).ToLower()));
            oDoc.WorkDirFilePath = sSelectedFilePath;
            oDoc.DocumentODMAID = m_pProvider.LocalPathToODMAID(sSelectedFilePath);
            oDoc.IsReadOnly = bReadOnly;
            oDoc.IsRemote = true;

            return ErrStatus.OK;
        }

        /// <summary>
        /// Like OpenFileDialog, but always a read-only copy-out, with a fixed filter and extension
        /// list chosen by document type instead of parsed from the caller's filter.
        /// </summary>
        public ErrStatus SelectFileByTypeDialog(ref DsDocument oDoc, DocType doctype, string sDlgTitle)
        {
            if (!IsConnected())
            {
                return ErrStatus.OpenFromDisk;
            }

            // Allowed extensions for the check after selection, from GetExtensionsByType.
            System.Collections.ArrayList alValidExt = GetExtensionsByType(doctype);
            string sFilters = null;

            switch (doctype)
            {
                case DocType.ProjTemplate:
                    // These filters are already in the provider's form: description and pattern
                    // pairs joined by "|" and ended with "||".
                    sFilters = LocalizedStrings.TemplateDescr + "|*.rte||";
                    break;
                case DocType.FamilyTemplate:
                    sFilters = LocalizedStrings.FamilyTemplateDescr + "|*.rft||";
                    break;
                case DocType.Project:
                    sFilters = LocalizedStrings.ProjectDescr + "|*.rvt||";
                    break;
                case DocType.Image:
                    sFilters = LocalizedStrings.AllimagesExt
                                + "|*.bmp;*.jpg;*.jpeg;*.png;*.tif|"
                                + LocalizedStrings.BitmapFilesExt + "|*.bmp|"
                                + LocalizedStrings.JPEGFilesExt + "|*.jpg;*.jpeg|"
                                + LocalizedStrings.PNGExt + "|*.png|"
                                + LocalizedStrings.TIFFExt + "|*.tif||";
                    break;
                case DocType.DGNSeed:
                    if (alValidExt.Contains(".dgn"))
                    {
                        sFilters = LocalizedStrings.DGNExt + "|*.dgn||";
                    }
                    break;
                case DocType.ExportLayers:
                    sFilters = LocalizedStrings.ExportLayersDescr + "|*.txt||";
                    break;
                case DocType.TextFile:
                    sFilters = LocalizedStrings.TextFilesDescr + "|*.txt||";
                    break;
                case DocType.LinetypesFile:
                    sFilters = LocalizedStrings.LinetypesFilesDescr + "|*.lin||";
                    break;
                case DocType.PatternsFile:
                    sFilters = LocalizedStrings.PatternsFilesDescr + "|*.pat||";
                    break;
                case DocType.LibraryFile:
                    sFilters = LocalizedStrings.LibraryFilesDescr + "|*.adstlib||";
                    break;
                case DocType.ImportView2D:
                    sFilters = LocalizedStrings.AllImportView2DDescr + "|*.rvt;*.adsk|"
                                + LocalizedStrings.ProjectDescr + "|*.rvt|"
                                + LocalizedStrings.AutodeskExForDescr + "|*.adsk||";
                    break;
                case DocType.GbXML:
                    sFilters = LocalizedStrings.XMLFilesDescr + "|*.xml||";
                    break;
                case DocType.BuildingComp:
                    sFilters = LocalizedStrings.AutodeskExForDescr + "|*.adsk||";
                    break;
                case DocType.IFC:
                    sFilters = LocalizedStrings.IFCDescr + "|*.ifc||";
                    break;
                case DocType.ImportIFC:
                    sFilters = LocalizedStrings.ImportIFCDescr + "|*.txt||";
                    break;
            }

            string sSelectedFilePath;

            while (true)
            {
                sSelectedFilePath = "";
                bool bSelectedFromDisk = false;
                if (m_pProvider.CopyOutFileDialog(ref sSelectedFilePath, ref bSelectedFromDisk, sDlgTitle, sFilters))
                {
                    if (bSelectedFromDisk)
                    {
                        // it is impossible position of Copy-out from the selection
                        return ErrStatus.OpenFromDisk;
                    }

                    // check that selected file have valid extension (it may not be vailid if server settigns is set to *.*)
                    if (alValidExt.Contains(Path.GetExtension(sSelectedFilePath).ToLower()))
                    {
                        // Valid file extension
                        break;
                    }
                    else
                    {
                        MessageBox.Show(Instance.AppWindow, LocalizedStrings.WrongFileExtMsg, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        m_pProvider.CloseDocument(sSelectedFilePath);
                    }
                }
                else
                {
                    return ErrStatus.Cancel;
                }
            }

            // Registered with the requested type, not one derived from the extension, and always
            // read-only.
            oDoc = CreateDSDocument(doctype);
            oDoc.WorkDirFilePath = sSelectedFilePath;
            oDoc.DocumentODMAID = m_pProvider.LocalPathToODMAID(sSelectedFilePath);
            oDoc.IsReadOnly = true;
            oDoc.IsRemote = true;

            return ErrStatus.OK;
        }

        /// <summary>
        /// Lets the user pick a server file to link or import. Any dialog result other than
        /// ProcessInApplication is cast straight to ErrStatus and returned. Picking the master's
        /// own file is refused unless importing, and a wrong extension gets a warning chosen by
        /// import, decal or link; both cases show the dialog again. The ODMA ID comes from the
        /// dialog itself.
        /// </summary>
        public ErrStatus SelectReferenceToAttach(string sMasterWorkDirPath, ref DsDocument oDoc, DocType doctype, bool bIsImport, 
                                                 string sDialogTitle, string sFileDialogFilters,
                                                 string sDocumentToHighlightOdmaId) 
        {
            if (!IsConnected())
            {
                return ErrStatus.OpenFromDisk;
            }

            PWIntegratorNet.FileDialogResult retVal = PWIntegratorNet.FileDialogResult.ProcessInApplication;
            List<string> sListValidExt = new List<string>(0);
            string sPWFileDialogFilter = ParseOpenFileDialogFilters(sFileDialogFilters, ref sListValidExt);

            if (string.IsNullOrEmpty(sPWFileDialogFilter))
            {
                return ErrStatus.OpenFromDisk;
            }

            string sSelectedFilePath;
            string sOdmaId;
            while (true)
            {
                sSelectedFilePath = null;
                sOdmaId = null;
                retVal = m_pProvider.ReferenceSelectToAttach(sDialogTitle, sPWFileDialogFilter, sDocumentToHighlightOdmaId, 
													         out sSelectedFilePath, out sOdmaId);

                if (retVal != FileDialogResult.ProcessInApplication)
                {
                    return (ErrStatus)retVal;
                }
                // The selected path is compared with the master's working-directory path, ignoring
                // case, so sMasterWorkDirPath has to be in that form, as SelectLinkToReplace
                // passes it.
                if (!bIsImport && sSelectedFilePath.ToLower() == sMasterWorkDirPath.ToLower())
                {
                    MessageBox.Show(Instance.AppWindow, LocalizedStrings.LinkToItselfWarning, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    // check that selected file have valid extension (it may not be vailid if server settigns is set to *.*)
                    if (sListValidExt.Contains(Path.GetExtension(sSelectedFilePath).ToLower()))
                    {
                        // Valid file extension
                        break;
                    }
                    else
                    {
                        string sWarningMsg = "";
                        if (bIsImport)
                        {
                            sWarningMsg = LocalizedStrings.WrongFileExtMsg;
                        }
                        else
                        {
                            if (DocType.Decal == doctype)
                            {
                                sWarningMsg = LocalizedStrings.WrongDecalExtMsg;
                            }
                            else
                            {
                                sWarningMsg = LocalizedStrings.WrongLinkExtMsg;
                            }
                        }
                        MessageBox.Show(Instance.AppWindow, sWarningMsg, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            oDoc = CreateDSDocument(doctype);
            oDoc.WorkDirFilePath = sSelectedFilePath;
            oDoc.DocumentODMAID = sOdmaId;
            oDoc.IsReadOnly = true;
            oDoc.IsRemote = true;
            
            return ErrStatus.OK;
        }

        /// <summary>
        /// Maps a dotted extension to a document type; the input is lower-cased again, so ".RVT"
        /// works too, and anything not listed, an empty string included, gives DocType.Unknown. No
        /// extension appears in two tests, so the order of the tests doesn't matter.
        /// </summary>
        public DocType GetTypeByExtension(string sExtension)
        {
            string sExt = sExtension.ToLower();
            DocType oDocType = DocType.Unknown;
            if (sExt == ".rfa")
                oDocType = DocType.Family;
            if (sExt == ".rft")
                oDocType = DocType.FamilyTemplate;
            if (sExt == ".rvt")
                oDocType = DocType.Project;
            if (sExt == ".rte")
                oDocType = DocType.ProjTemplate;
            if (sExt == ".dwg" || sExt == ".dxf" || sExt == ".dgn" || sExt == ".sat" || sExt == ".skp")
                oDocType = DocType.CADLink;
            if (sExt == ".adsk")
                oDocType = DocType.BuildingComp;
            if (sExt == ".ifc" || sExt == ".ifcxml" || sExt == ".ifczip")
                oDocType = DocType.IFC;
            if (sExt == ".bmp" || sExt == ".gif" || sExt == ".jpeg" || sExt == ".jpg" || sExt == ".png" || sExt == ".tif")
                oDocType = DocType.Image;
            if (sExt == ".lin")
                oDocType = DocType.LinetypesFile;
            if (sExt == ".pat")
                oDocType = DocType.PatternsFile;
            if (sExt == ".adstlib")
                oDocType = DocType.LibraryFile;
            if (sExt == ".xml")
                oDocType = DocType.GbXML;
            if (sExt == ".txt")
                oDocType = DocType.TextFile;
            if (sExt == ".dwf" || sExt == ".dwfx")
                oDocType = DocType.MarkupLink;
            return oDocType;
        }

        /// <summary>
        /// Lower-case dotted extensions allowed for each type; a type without a case gets an empty
        /// list.
        /// </summary>
        private System.Collections.ArrayList GetExtensionsByType(DocType doctype)
        {
            System.Collections.ArrayList alExt = new System.Collections.ArrayList(0);
            switch (doctype)
            {
                case DocType.Project:
                    alExt.Add(".rvt");
                    break;
                case DocType.Family:
                    alExt.AddRange(new string[] { ".rfa", ".adsk" });
                    break;
                case DocType.ProjTemplate:
                    alExt.Add(".rte");
                    break;
                case DocType.FamilyTemplate:
                    alExt.Add(".rft");
                    break;
                case DocType.CADLink:
                    alExt.AddRange(new string[] { ".dwg", ".dxf", ".dgn", ".sat", ".skp" });
                    break;
                case DocType.Image:
                    alExt.AddRange(new string[] { ".bmp", ".gif", ".jpg", ".jpeg",
                                                    ".tif", ".png" });
                    break;
                case DocType.DGNSeed:
                    alExt.Add(".dgn");
                    break;
                case DocType.ExportLayers:
                    alExt.Add(".txt");
                    break;
                case DocType.TextFile:
                    alExt.Add(".txt");
                    break;
                case DocType.LinetypesFile:
                    alExt.Add(".lin");
                    break;
                case DocType.PatternsFile:
                    alExt.Add(".pat");
                    break;
                case DocType.LibraryFile:
                    alExt.Add(".adstlib");
                    break;
                case DocType.ImportView2D:
                    alExt.AddRange(new string[] { ".rvt", ".adsk" });
                    break;
                case DocType.GbXML:
                    alExt.Add(".xml");
                    break;
                case DocType.BuildingComp:
                    alExt.Add(".adsk");
                    break;
                case DocType.IFC:
                    alExt.Add(".ifc");
                    break;
                case DocType.ImportIFC:
                    alExt.Add(".txt");
                    break;
            }
            return alExt;
        }

        /// <summary>
        /// Exact, case-sensitive test of the extension: only ".rvt" gives RVTLink, everything else
        /// gives CADLink.
        /// </summary>
        private DocType GetReferenceTypeByFileName(string sFilename)
        {
            if (Path.GetExtension(sFilename) == ".rvt")
            {
                return DocType.RVTLink;
            }
            else
            {
                return DocType.CADLink;
            }
        }

        /// <summary>
        /// Splits the host's save filter list on ';' and takes one extension and one description
        /// per item, adding them to alExt and alDescr together so the two lists stay index-aligned.
        /// "*.*" items are skipped, and so is ".rte" unless bAllowProjectTemplateExt is set.
        /// Returns false when the input is empty or nothing was taken.
        /// </summary>
        private bool ParseSaveFileDialogFilters(string sOriginalFileFilters, ref List<string> alDescr, ref List<string> alExt, bool bAllowProjectTemplateExt)
        {
            if (string.IsNullOrEmpty(sOriginalFileFilters))
            {
                return false;
            }

            string[] sFilters = sOriginalFileFilters.Split(';');
            foreach (string item in sFilters)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // extension format is *.ext,
                    // exclusion of ',' character
                    int iStartExtIndex = item.LastIndexOf("*.");
                    int iEndExtIndex = item.LastIndexOf(',');
                    if (iEndExtIndex == -1)
                    {
                        iEndExtIndex = item.LastIndexOf(')');
                    }
                    // The extension runs from after the last "*" to the last comma, or to the
                    // closing parenthesis when there is no comma; "Project (*.rvt)" gives ".rvt".
                    string sExt = item.Substring(iStartExtIndex+1, iEndExtIndex - iStartExtIndex - 1);
                       
                    // Trimmed and lower-cased so it compares with the lower-cased
                    // Path.GetExtension of the chosen file later.
                    sExt = sExt.Trim().ToLower();

                    if (sExt == ".*")
                    {
                        continue;
                    }

                    // Ignore project template extension because PWDIalog sohuldn't use it
                    if (sExt == ".rte" && !bAllowProjectTemplateExt)
                    {
                        continue;
                    }

                    // safe add to lists that both contains values
                    alExt.Add(sExt);

                    // For "Project Files (*.rvt)" the extension is found, everything after it is
                    // dropped and ")" is added back, giving "Project Files (*.rvt)"; if the
                    // lower-cased extension isn't found in the item as written, the whole item
                    // becomes the description.
                    int pos = item.IndexOf(sExt);

                    string sDescr = item;

                    if (-1 != pos)
                    {
                        // The description is cut right after the extension and closed with ")".
                        sDescr = item.Remove(pos + sExt.Length) + ")";
                    }

                    alDescr.Add(sDescr);
                }
            }
            if (alExt.Count == 0 || alDescr.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows the provider's save dialog until the user picks an acceptable server name, cancels
        /// or chooses disk, then registers a new writable document for it. The default name depends
        /// on the current document: a server document offers its working-directory path, a central
        /// file offers none, and anything else only its file name. Each rejected pick, for a
        /// missing or disallowed extension, a workshared name that is too long or a type catalog
        /// clash, is deleted through the provider before the dialog repeats.
        /// </summary>
        public ErrStatus SaveAsDialog(ref DsDocument oRetDoc, string sCurrentFilePath, bool bIsWorkshared, string sDialogTitle, string sFileDialogFilters)
        {
            if (!IsConnected())
            {
                return ErrStatus.OpenFromDisk;
            }
            List<string> alSaveAsExt = new List<string>(0);
            List<string> alDescr = new List<string>(0);
            DsDocument oOrigDoc;

            // For workshared files ".rte" is left out of the offered types.
            if (!ParseSaveFileDialogFilters(sFileDialogFilters, ref alDescr, ref alSaveAsExt, !bIsWorkshared))
            {
                return ErrStatus.OpenFromDisk;
            }

            oOrigDoc = GetDocumentByAppPath(sCurrentFilePath);
            if (oOrigDoc != null)
            {
                if (oOrigDoc.IsRemote)
                {
                    sCurrentFilePath = oOrigDoc.WorkDirFilePath;
                }
                if (oOrigDoc.DocType == DocType.CentralFile)
                {
                    // do not sepcify the file name when for CF Save As is called since we don't want to have 
                    // the default file name to be CF$_... which is useless for target directory selection
                    sCurrentFilePath = "";
                }
            }

            if (oOrigDoc == null || !oOrigDoc.IsRemote)
            {
                // Files not on the server only provide their name as a default, not their local
                // folder.
                if (!string.IsNullOrEmpty(sCurrentFilePath))
                {
                    sCurrentFilePath = Path.GetFileName(sCurrentFilePath);
                }
            }
            
            string sSelectedFilePath;
            DocType oDocType;

            while (true)
            {
                sSelectedFilePath = "";
                bool bSelectedFromDisk = false;

                if (!m_pProvider.SaveAsDialog(sCurrentFilePath, alSaveAsExt.ToArray(), alDescr.ToArray(), ref sSelectedFilePath, ref bSelectedFromDisk))
                {
                    return ErrStatus.Cancel;
                }

                if (bSelectedFromDisk)
                {
                    return ErrStatus.OpenFromDisk;
                }

                string sSelectedFileExt = Path.GetExtension(sSelectedFilePath).ToLower();

                if (string.IsNullOrEmpty(sSelectedFileExt))
                {
                    MessageBox.Show(Instance.AppWindow, LocalizedStrings.InvalidNameWarning, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    m_pProvider.DeleteDocument(sSelectedFilePath);
                    continue;
                }
                if (!alSaveAsExt.Contains(sSelectedFileExt))
                {
                    // check that selected file have valid extension (this check may fail if server settings specifies *.*)
                    MessageBox.Show(Instance.AppWindow, LocalizedStrings.WrongFileExtMsg, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    m_pProvider.DeleteDocument(sSelectedFilePath);
                    continue;
                }
                if (bIsWorkshared)
                {
                    if (!CheckWorksharedFileNameLength(sSelectedFilePath))
                    {
                        m_pProvider.DeleteDocument(sSelectedFilePath);
                        continue;
                    }
                }
                // The type is taken from the chosen extension; only families get the type catalog
                // check.
                oDocType = GetTypeByExtension(sSelectedFileExt);

                // Check that file with the same name doesn't exist because Revit main may generate these two names 
                // internally so to prevent losing type catalog file which posses same as family file do it manually
                if (DocType.Family == oDocType && !CanSaveTypeCatalogFile(sCurrentFilePath, sSelectedFilePath))
                {
                    m_pProvider.DeleteDocument(sSelectedFilePath);
                    continue;
                }
                else
                {
                    break;
                }
            }

            // oDocType is always assigned here, since the loop breaks only after
            // GetTypeByExtension has run.
            oRetDoc = CreateDSDocument(oDocType);
            oRetDoc.WorkDirFilePath = sSelectedFilePath;
            oRetDoc.DocumentODMAID = m_pProvider.LocalPathToODMAID(sSelectedFilePath);
            oRetDoc.IsReadOnly = false;
            oRetDoc.IsNew = true;
            oRetDoc.IsRemote = true;
            // Delete auto created by ProjectWise WS Selector file
            File.Delete(oRetDoc.AppFilePath);
            
            return ErrStatus.OK;
        }


        /// <summary>
        /// Runs the provider's save dialog for a print target and registers a new writable document
        /// for the chosen name. The filter index is passed by reference so the caller gets the
        /// user's choice back, and sAppPath returns the host path to print to, after any file
        /// already there is deleted. Rejected picks are deleted through the provider and the dialog
        /// repeats.
        /// </summary>
        public ErrStatus PrintDocument(ref string sAppPath, string sFilters, ref uint lFilterIndex)
        {
            if (!IsConnected())
            {
                return ErrStatus.OpenFromDisk;
            }
            List<string> alPrintExt = new List<string>();
            List<string> alDescr = new List<string>();

            // Items are split on ';' as in ParseSaveFileDialogFilters, but ".rte" is kept.
            string[] sFiltersArray = sFilters.Split(';');
            foreach (string item in sFiltersArray)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // extension format is *.ext,
                    int iStartExtIndex = item.LastIndexOf("*.");
                    int iEndExtIndex = item.LastIndexOf(',');
                    if (iEndExtIndex == -1)
                    {
                        iEndExtIndex = item.LastIndexOf(')');
                    }
                    // The same extension parsing as ParseSaveFileDialogFilters, but without
                    // trimming or lower-casing.
                    string sExt = item.Substring(iStartExtIndex + 1, iEndExtIndex - iStartExtIndex - 1);

                    if (sExt == ".*")
                    {
                        continue;
                    }

                    alPrintExt.Add(sExt);

                    int pos = item.IndexOf(sExt);
                    string sDescr = item;

                    if (-1 != pos)
                    {
                        sDescr = item.Remove(pos + sExt.Length) + ")";
                    }
                    alDescr.Add(sDescr);
                }
            }

            string sPrintedFilePath = "";
            bool bSelectedFromDisk = false;
            string sPrintedExt = "";
            
            while (true)
            {
                sPrintedFilePath = "";
                bSelectedFromDisk = false;

                if (!m_pProvider.SaveAsDialog(sAppPath, alPrintExt.ToArray(), alDescr.ToArray(), ref sPrintedFilePath, ref bSelectedFromDisk, ref lFilterIndex))
                {
                    return ErrStatus.Cancel;
                }

                if (bSelectedFromDisk)
                {
                    return ErrStatus.OpenFromDisk;
                }

                sPrintedExt = Path.GetExtension(sPrintedFilePath).ToLower();

                if (string.IsNullOrEmpty(sPrintedExt))
                {
                    MessageBox.Show(Instance.AppWindow, LocalizedStrings.InvalidNameWarning, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    m_pProvider.DeleteDocument(sPrintedFilePath);
                    continue;
                }
                if (!alPrintExt.Contains(sPrintedExt))
                {
                    // check that selected file have valid extension (this check may fail if server settings specifies *.*)
                    MessageBox.Show(Instance.AppWindow, LocalizedStrings.WrongFileExtMsg, LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    m_pProvider.DeleteDocument(sPrintedFilePath);
                    continue;
                }
                break;
            }

            //create DSDocument with no owning because for Print no references will be processed
            DocType oDocType = GetTypeByExtension(sPrintedExt);
            DsDocument oRetDoc = CreateDSDocument(oDocType);
            oRetDoc.WorkDirFilePath = sPrintedFilePath;
            oRetDoc.DocumentODMAID = m_pProvider.LocalPathToODMAID(sPrintedFilePath);
            oRetDoc.IsReadOnly = false;
            oRetDoc.IsNew = true;
            oRetDoc.IsRemote = true;
            // The caller's path is replaced by the new document's host path.
            sAppPath = oRetDoc.AppFilePath;
            if (File.Exists(oRetDoc.AppFilePath))
            {
                File.Delete(oRetDoc.AppFilePath);
            }
            return ErrStatus.OK;
        }

        /// <summary>
        /// Reading the name may trigger a login; without a connection it is empty.
        /// </summary>
        public string UserName
        {
            get
            {
                if (!IsConnected())
                {
                    return "";
                }

                return m_pProvider.GetUserName();
            }
        }
    
        /// <summary>
        /// Answers assembly loads that fail the normal way while the constructor runs. A request
        /// for this assembly by full or simple name gets the assembly already loaded; a name
        /// starting with the interop prefix is loaded from the folder above this assembly's folder,
        /// so for an assembly in "...\Addins\Sub" the file is
        /// "...\Addins\pwintegrator.Interop.dll". Any other name returns null, so this handler
        /// doesn't resolve it.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
        {
            if (this.GetType().Assembly.GetName().FullName == args.Name || this.GetType().Assembly.GetName().Name == args.Name)
            {
                return this.GetType().Assembly;
            }
            else if (args.Name.StartsWith(integratorInteropName))
            {
                // The interop assembly is loaded from the parent of this assembly's folder.
                string sDirPWAssembles = Directory.GetParent(Path.GetDirectoryName(this.GetType().Assembly.Location)).FullName;
                string sPathToMyAssembly = Path.Combine(sDirPWAssembles, integratorInteropName + ".dll");
                return System.Reflection.Assembly.LoadFrom(sPathToMyAssembly);
            }

            return null;
        }

        /// <summary>
        /// The arguments go to the provider in the other order: server folder first, then the local
        /// folder.
        /// </summary>
        public bool ExportFolder(string sLocalPath, string sPWFolderPath)
        {
            return m_pProvider.ImportLocalFolderToPW(sPWFolderPath, sLocalPath);
        }
        public ErrStatus SelectFolder(ref string sFolderODMAID, string sExtraBtnText)
        {
            // The provider's result is cast to ErrStatus directly.
            return (ErrStatus)(m_pProvider.SelectFolder(ref sFolderODMAID, sExtraBtnText));
        }
        public string GetFolderPath(string sFolderODMAID)
        {
            return m_pProvider.GetFolderPath(sFolderODMAID);
        }

        public string GetFolderMoniker(string sFolderODMAID)
        {
            return m_pProvider.GetFolderMoniker(sFolderODMAID);
        }

        public string GetDocumentMoniker(string sDocumentODMAID)
        {
            return m_pProvider.GetDocumentMoniker(sDocumentODMAID);
        }

        public string GetDocumentODMAID(string sLocalPath)
        {
            return m_pProvider.LocalPathToODMAID(sLocalPath);
        }

        /// <summary>
        /// Creates a new folder with a GUID name under the user's temp path and returns its path,
        /// or empty when the temp path doesn't exist. GetTempPath ends with a separator, so plain
        /// concatenation gives a subfolder. Each call creates another folder and nothing here
        /// removes it.
        /// </summary>
        public string TempDirectory()
        {
            string tempDir = System.IO.Path.GetTempPath();
            if (!System.IO.Directory.Exists(tempDir))
            {
                return "";
            }

            tempDir = tempDir + System.Guid.NewGuid().ToString();
            
            DirectoryInfo di = System.IO.Directory.CreateDirectory(tempDir);
            if (di.Exists)
            {
                return tempDir;
            }

            return "";
        }
        public string GetTempFilePath(string sBaseFilePath)
        {
            if (string.IsNullOrEmpty(sBaseFilePath))
            {
                return "";
            }

            string sTempFilePath = "";

            try
            {
                // GetTempFileName creates an empty file to reserve the name and throws when it
                // can't; the catch turns any such failure, or a failed delete, into an empty
                // result. For a temp name "...\tmp5F.tmp" and base "a.rvt" the result is
                // "...\tmp5F.rvt".
                sTempFilePath = System.IO.Path.GetTempFileName();
                File.Delete(sTempFilePath);
            }
            catch(Exception)
            {
                return "";
            }

            // The temp name is reused with the base file's extension; the temp file itself was
            // deleted.
            return System.IO.Path.GetDirectoryName(sTempFilePath)  + "\\" + 
                   System.IO.Path.GetFileNameWithoutExtension(sTempFilePath) + 
                   System.IO.Path.GetExtension(sBaseFilePath);
        }

        /// <summary>
        /// Callback function that synchronously wait's ProjectWise response. 
        /// Called by Revit External Application Events processor to prevent Revit dialogs to popup.
        /// </summary>
        public PermResult HandleBeforeDatFilesModified(string sHandledFilePath)
        {
            // Paths are only intercepted while connected and on the mapped drive; anything else
            // passes through untouched.
            if (!m_bIsConnected)
            {
                return PermResult.AllowOpenIgnoreClose;
            }

            if (!IsPathStartsWithMapppedDrive(sHandledFilePath))
            {
                return PermResult.AllowOpenIgnoreClose;
            }

            // Central files are searched for one whose permission backup folder is the handled
            // file's folder; a central file in another folder is skipped. When the folder matches
            // but no permission document does, the file is allowed at once and later central files
            // aren't examined.
            foreach (DsDocument oCFDoc in m_htDocuments.Values)
            {
                if (oCFDoc.DocType != DocType.CentralFile)
                {
                    continue;
                }
                string sBackupPath = "";

                try
                {
                    // The backup folder is taken from the first permission document; a central
                    // file with no permission documents throws here and the handled file is
                    // allowed.
                    sBackupPath = Path.GetDirectoryName((oCFDoc.PermissionDocs[0] as DsDocument).AppFilePath);
                }
                catch (Exception)
                {
                    Logger.WriteError("HandleBeforeDatFilesModified: Failed to obtain backup folder for " + sHandledFilePath);
                    return PermResult.AllowOpenIgnoreClose; 
                }

                if (sBackupPath.ToLower() != Path.GetDirectoryName(sHandledFilePath).ToLower())
                {
                    continue;                    
                }

                // With central work path "...\Model.rvt" and handled file
                // "P:\x\Model_backup\perm.dat", a permission document named "model_perm.dat",
                // ignoring case, is needed.
                bool bBelongsToCF = false;

                // A handled file belongs to this central file only if one of its permission
                // documents is named "<central name without extension>_<handled file name>".
                foreach (DsDocument oDoc in oCFDoc.PermissionDocs)
                {                    
                    // Permission file name is in form <original_file_name_without_ext.<ext>_<permfilename.<ext>
                    if (Path.GetFileName(oDoc.WorkDirFilePath).ToLower() == 
                        Path.GetFileNameWithoutExtension(oCFDoc.WorkDirFilePath).ToLower() + "_" + 
                        Path.GetFileName(sHandledFilePath).ToLower())
                    {
                        bBelongsToCF = true;
                        break;
                    }                   
                }

                if (!bBelongsToCF)
                {
                    return PermResult.AllowOpenIgnoreClose;
                }

                {

                    // A central file open in the host decides by its own read-only flag: read-only
                    // denies the change, writable lets it through with a close notification and no
                    // checkout.
                    if (oCFDoc.IsOpenInRevit)
                    {
                        if (oCFDoc.IsReadOnly)
                        {                           
                            Logger.WriteWarning("PD " + sHandledFilePath + " is denied to modify because it is related to read-only CF open in Revit");
                            // The warning is shown at most once per second per central file,
                            // because Revit can touch several permission files in a burst; the
                            // timestamp is refreshed on every denial.
                            if (System.DateTime.Now.Ticks > oCFDoc.LastPermissionFileCheckoutErrorTime + System.TimeSpan.TicksPerSecond)
                            {
                                MessageBox.Show(AppWindow, string.Format(LocalizedStrings.CFReadOnlyError, 
                                                                         Path.GetFileName(oCFDoc.AppFilePath)), 
                                                                         LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }     

                            // Ticks are 100 ns, so TicksPerSecond is 10,000,000: a denial 0.4 s
                            // after the last one shows no box but moves the stamp, so a steady run
                            // of denials each under a second apart shows none after the first.
                            oCFDoc.LastPermissionFileCheckoutErrorTime = System.DateTime.Now.Ticks;
                            // deny doc or permdocs can change our read only flag
                            return PermResult.DenyOpen;
                        }
                        else
                        {
                            Logger.WriteWarning("PD " + sHandledFilePath + " related to CF opened in Revit, ignored");
                            return PermResult.AllowOpenNotifyClose;

                        }
                    }
                    else
                    {
                        // A central file that isn't open in the host but can't be written on the
                        // server denies every change, with the same throttled warning.
                        if (!oCFDoc.IsWritable)
                        {
                            Logger.WriteWarning("PD " + sHandledFilePath + " is denied to modify because it is related to CF which can't be updated on server");
                            if (System.DateTime.Now.Ticks > oCFDoc.LastPermissionFileCheckoutErrorTime + System.TimeSpan.TicksPerSecond)
                            {
                                MessageBox.Show(AppWindow, string.Format(LocalizedStrings.CFCantBeWrittenError, 
                                                                         Path.GetFileName(oCFDoc.AppFilePath)), 
                                                                        LocalizedStrings.WarningTitle, 
                                                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }     

                            oCFDoc.LastPermissionFileCheckoutErrorTime = System.DateTime.Now.Ticks;
                            // deny doc or permdocs can change our read only flag
                            return PermResult.DenyOpen;
                        }

                        // While the central file is writing its permission documents none of the
                        // branches below runs, so the search goes on and, with no other match,
                        // ends in AllowOpenIgnoreClose.
                        if (!oCFDoc.WritingPermissionDocuments)
                        {
                            // The access time is stamped before deciding, and again after a fresh
                            // checkout.
                            oCFDoc.LastPermissionFileAccessTime = System.DateTime.Now.Ticks;
                            // If a check-in thread is running and the permission files are
                            // writable they are already out to this user, so no new checkout is
                            // needed.
                            if (!(oCFDoc.PermissionDocs[0] as DsDocument).IsReadOnly && oCFDoc.PermissionsCheckinThreadStarted)
                            {
                                Logger.WriteWarning("PD " + sHandledFilePath + " is already checked out");
                                return PermResult.AllowOpenNotifyClose;
                            }
                            else if (oCFDoc.PermissionsCheckinThreadStarted)
                            {
                                Logger.WriteWarning("PD " + sHandledFilePath + " not need to check out because check in thread is in progress");
                                return PermResult.AllowOpenNotifyClose;
                            }
                            else
                            {
                                // Checkout starts the check-in thread only on success, so a failed
                                // checkout leaves no thread running and the next access retries.
                                ErrStatus CheckOutStatus = oCFDoc.CheckoutPermissionDocuments();
                                if (ErrStatus.OK == CheckOutStatus)
                                {
                                    oCFDoc.LastPermissionFileAccessTime = System.DateTime.Now.Ticks;
                                    oCFDoc.StartPermissionFileCheckInThread();
                                    
                                    return PermResult.AllowOpenNotifyClose;
                                }
                                else
                                {
                                    if (System.DateTime.Now.Ticks > oCFDoc.LastPermissionFileCheckoutErrorTime + System.TimeSpan.TicksPerSecond)
                                    {
                                        // The owner's name is shown when the server reports one.
                                        string sOwner = oCFDoc.GetPermissionDocumentsOwnerName();
                                        if (string.IsNullOrEmpty(sOwner))
                                        {
                                            MessageBox.Show(AppWindow, string.Format(LocalizedStrings.UnableCheckoutPermissions, oCFDoc.AppFilePath), LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        }
                                        else
                                        {
                                            MessageBox.Show(AppWindow, string.Format(LocalizedStrings.UnableCheckoutPermissionsWithUserName, oCFDoc.AppFilePath, sOwner), LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        }
                                    }

                                    Logger.WriteWarning("PD " + sHandledFilePath + " is denied to modify because it is locked on server");
                                    oCFDoc.LastPermissionFileCheckoutErrorTime = System.DateTime.Now.Ticks;
                                    return PermResult.DenyOpen;
                                }
                            }
                        }
                        
                    }
                }                              
            }
            return PermResult.AllowOpenIgnoreClose;
        }
        /// <summary>
        /// Passes straight to the provider's FinishClosing.
        /// </summary>
        public bool FinishClosingAfterSaveAs()
        {
            return m_pProvider.FinishClosing();
        }
        public string PWInstallPath
        {
            get
            {
                return m_pProvider.PWInstallPath;
            }
        }

        public bool IsUseCaptiveVar()
        {
            return m_pProvider.IsUseCaptive;            
        }        

        /// <summary>
        /// Opens a link of a master document for the host. A registered document with the same host
        /// path is reused, or the link goes to disk if it is open in the host already. For a local
        /// copy, a link being newly added is opened like any server file, and other links are
        /// checked against the central file. The link must be among the master's server references
        /// by element ID, else OpenFromDisk; then the provider opens it as a new document and the
        /// read-only flag it returns is stored.
        /// </summary>
        public ErrStatus OpenLink(DsDocument oMasterDoc, string sLocalLinkPath, ulong uiLinkID, bool bReadOnly, ref DsDocument oLinkDoc)
        {
            oLinkDoc = null;
            // Check if RVT Link already exists and return it
            foreach (DsDocument item in m_htDocuments.Values)
            {
                // A link already opened in Revit is opened from disk; one that is only tracked is
                // reused.
                if (item.AppFilePath.ToLower() == sLocalLinkPath.ToLower())
                {
                    if (item.IsOpenInRevit)
                    {
                        return ErrStatus.OpenFromDisk;
                    }
                    oLinkDoc = item;
                    break;
                }
            }

            // Check that we open a link that really exists
            if (DocType.LocalCopy == oMasterDoc.DocType)
            {
                // Links newly added to a local copy are opened directly; others are checked
                // against the central file's references.
                if (null != oMasterDoc.GetRefInfoFromLocalRefSetToAdd(uiLinkID))
                {
                    // This is a new link
                    return PrepareFileForOpening(sLocalLinkPath, DocType.Project, ref oLinkDoc, true, bReadOnly, false); 
                }

                // From here on the central file stands in for the local copy, both for the
                // reference lookup and as the master passed to the provider.
                oMasterDoc = oMasterDoc.CentralFile;
            }

            // References are looked up by the master's ODMA ID; one of them must have an element
            // ID equal to the link ID the host passed.
            var refs = m_pProvider.GetDocumentReferences(oMasterDoc.DocumentODMAID);
            bool bContainsLink = false;

            foreach (var itemRef in refs.Values)
            {
                if (uiLinkID == itemRef.ElementID)
                {
                    bContainsLink = true;
                    break;
                }
            }

            if (!bContainsLink)
            {
                return ErrStatus.OpenFromDisk;
            }

            // RVTLink takes the plain prefix swap in GetWorkDirPath.
            string sWorkdirLinkPath = GetWorkDirPath(sLocalLinkPath, DocType.RVTLink);
            if (string.IsNullOrEmpty(sWorkdirLinkPath))
            {
                return ErrStatus.Fail; 
            }
            
            bool bIsReadOnly = bReadOnly;

            if (!m_pProvider.OpenLinkAsNewDocument(oMasterDoc.WorkDirFilePath, sWorkdirLinkPath, uiLinkID, ref bIsReadOnly))
            {
                return ErrStatus.Fail;
            }

            if (null == oLinkDoc)
            {
                oLinkDoc = CreateDSDocument(DocType.Project);
                oLinkDoc.WorkDirFilePath = sWorkdirLinkPath;
                oLinkDoc.DocumentODMAID = m_pProvider.LocalPathToODMAID(sWorkdirLinkPath);
                oLinkDoc.IsRemote = true;
            }
            else
            {
                // do nothing because oLinkDoc points to link doc already processed for the Revit integration
            }
            
            // A reused document keeps its earlier paths and ID; only its read-only flag is
            // updated.
            oLinkDoc.IsReadOnly = bIsReadOnly;
            return ErrStatus.OK;
        }
        /// <summary>
        /// Checks a workshared file name against the server's limit and shows the computed limit to
        /// the user when the name is too long; it also returns false when the provider reports an
        /// error.
        /// </summary>
        public bool CheckWorksharedFileNameLength(string sFilePath)
        {  
            // One is taken off the server limit, and a zero result is treated as an error, so a
            // server reply of 1 also fails.
            long lMaxFileNameLength = m_pProvider.GetMaxFileName() - 1;
            if(0 == lMaxFileNameLength)
            {
                // error occurred
                return false;
            }   
            
            // Room is reserved for the longest permission file name plus the joining underscore,
            // since permission files are named "<central name>_<perm name>"; for a limit of 100
            // and a permission name limit of 20, names above 78 characters are refused.
            lMaxFileNameLength -= PermissionFiles.MaxFileNameLength + "_".Length;

            if (lMaxFileNameLength < Path.GetFileName(sFilePath).Length)
            {
                MessageBox.Show(AppWindow, string.Format(LocalizedStrings.WorksharedFileNameTooLong, lMaxFileNameLength), LocalizedStrings.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }        
            return true;
        }

        // Create DsDocument instance by application path
        public DsDocument OpenDocumentByAppPath(string sAppPath, DocType doctype, bool bAsReadOnly)
        {
            // Opens a server document from its host path and registers it, or returns null. Decals
            // are initialized as links and keep the requested read-only flag; other types are
            // copied out read-only, with the permission flag set for permission documents, or
            // checked out silently, where the provider may fall back to read-only.
            string sWorkDirPath = GetWorkDirPath(sAppPath, doctype);
            if(string.IsNullOrEmpty(sWorkDirPath))
            {
                return null;
            }

            string sLocalPath = "";
            string sODMAID = "";
            bool bIsReadOnly = bAsReadOnly;
            bool bCancelled = false;
            bool bResult = false;

            if (DocType.Decal == doctype)
            {
                sODMAID = m_pProvider.LocalPathToODMAID(sWorkDirPath);
                sLocalPath = m_pProvider.InitLink(sODMAID);
                if(!string.IsNullOrEmpty(sLocalPath))
                {
                    bResult = true;
                }
            }
            else if (bAsReadOnly)
            {
                bResult = OpenDocumentReadOnly(sWorkDirPath, ref sLocalPath, ref sODMAID, DocType.Permission == doctype);
            }
            else
            {
                bResult = OpenDocumentReadWrite(sWorkDirPath, ref sLocalPath, ref sODMAID, ref bIsReadOnly, true, ref bCancelled);
            }

            if (bResult)
            {
                DsDocument oDoc = CreateDSDocument(doctype);
                oDoc.WorkDirFilePath = sLocalPath;
                oDoc.DocumentODMAID = sODMAID;
                oDoc.IsReadOnly = bIsReadOnly;
                oDoc.IsRemote = true;
                return oDoc;
            }
            return null;
        }

        /// <summary>
        /// HtmlHelpW from the Windows HTML Help control; with HH_DISPLAY_TOPIC the last argument
        /// names a topic inside the compiled help file.
        /// </summary>
        [DllImport("hhctrl.ocx", EntryPoint = "HtmlHelpW", CharSet = CharSet.Unicode)]
        private static extern Int32 HtmlHelp(IntPtr caller, string file, UInt32 command, string topicname);
        private const int HH_DISPLAY_TOPIC = 0x0000;
        private const string HelpFileName = @"\help\PWExplorer.chm";
        /// <summary>
        /// Opens a topic of the help file in the provider's install folder, adding ".html" to the
        /// topic name; a missing file only shows a message. ApplicationHwnd owns the help window.
        /// </summary>
        public void ShowHelp(string sHelpTopicName)
        {
            string sHelpFilePath = PWInstallPath + HelpFileName;

            if (!File.Exists(sHelpFilePath))
            {
                MessageBox.Show(AppWindow, string.Format(LocalizedStrings.HelpFileNotFound,
                                                         Path.GetFileName(sHelpFilePath)),
                                                         LocalizedStrings.ErrorTitle,
                                                         MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            
            HtmlHelp(ApplicationHwnd, sHelpFilePath, HH_DISPLAY_TOPIC, sHelpTopicName + ".html");
        }
        /// <summary>
        /// Finds the local copy that belongs to a workshared document: the document is either the
        /// local copy's central file or one of that central file's permission documents, compared
        /// by DocID. Returns null when no local copy matches.
        /// </summary>
        private DsDocument GetLocalCopyDoc(DsDocument oWorksharedDoc)
        {
            foreach (DsDocument oDoc in m_htDocuments.Values)
            {
                if (oDoc.DocType == DocType.LocalCopy)
                {
                    // A local copy whose central file is null would throw here.
                    if (oDoc.CentralFile.DocID == oWorksharedDoc.DocID)
                    {
                        return oDoc;
                    }
                    else
                    {
                        foreach (DsDocument oPermDoc in oDoc.CentralFile.PermissionDocs)
                        {
                            if (oPermDoc.DocID == oWorksharedDoc.DocID)
                            {
                                return oDoc;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public bool IsLoggedIn
        {
            // True only when both a login was performed and the connection is live.
            get { return 
                m_loginWasPerformed  &&
                m_bIsConnected; }
        }

        /// <summary>
        /// Clears both connection flags so the next IsConnected logs in again; the drive mapping
        /// and the registered documents are left as they are.
        /// </summary>
        private void Provider_ServerConnectionLost(object sender, EventArgs e)
        {
            m_bIsConnected = false;
            m_loginWasPerformed = false;
        }


        /// <summary>
        /// Refuses a family save when the original family has a type catalog next to it and a
        /// server document already exists for the catalog name the new family would get. For
        /// original "...\Door.rfa" with "...\Door.txt" present and new "...\Door2.rfa",
        /// "...\Door2.txt" is looked up on the server, and an ODMA ID found there shows an error
        /// and returns false.
        /// </summary>
        private bool CanSaveTypeCatalogFile(string sOriginalFamilyPath, string sNewFamilyPath)
        {
            if (string.IsNullOrEmpty(sOriginalFamilyPath))
            {
                // Save As was invoked but original family doesn't exist
                // Original family may be opened from disk
                return true;
            }

            string sTypeCatalogFile = Path.Combine(Path.GetDirectoryName(sOriginalFamilyPath),
                                                   Path.GetFileNameWithoutExtension(sOriginalFamilyPath) + ".txt");

            if (!File.Exists(sTypeCatalogFile))
            {
                //No type catalog configured
                return true;
            }
            
            // RFA_Catalog creates type catalog file in same location as RFA exists    
                
            string sNewTypeCatalogFile = Path.Combine(Path.GetDirectoryName(sNewFamilyPath),
                                                   Path.GetFileNameWithoutExtension(sNewFamilyPath) + ".txt");
            
            string odmaId = m_pProvider.LocalPathToODMAID(sNewTypeCatalogFile);
            if (!string.IsNullOrEmpty(odmaId))
            {
                MessageBox.Show(AppWindow, string.Format(LocalizedStrings.TypeCatalogFileExistsError, Path.GetFileName(sNewTypeCatalogFile)),
                                                         LocalizedStrings.ErrorTitle,
                                                         MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            
            return true;
        }

        public string PWRegistryKey
        {
            get { return m_pProvider.PWRegistryKey; } 
        }

        /// <summary>
        /// Looks up the ODMA ID for the given path through the singleton and asks the provider to
        /// refresh the local copy; an unknown path returns false. The path is passed as given, with
        /// no drive letter conversion.
        /// </summary>
        public bool UpdateLocalCopyByAppPath(string sAppFilePath)
        {
            // Update local copy from the server
            string odmaId = Instance.GetDocumentODMAID(sAppFilePath);
            
            if (string.IsNullOrEmpty(odmaId))
            {
                return false;
            }

            return m_pProvider.UpdateLocalCopy(odmaId);
        }
    }
    #endregion   
}
