using System;
using System.Collections;
using PWIntegratorNet;

namespace DS
{
    #region Document Object
    /// <summary>
    /// A document that the storage handles: a local copy of a server document, or a file on disk.
    /// </summary>
    public class DsDocument
    {
        public delegate void WorksharedFileChangedEventHandler(DsDocument oChangedDoc);
        public delegate void WorksharedFileLockedEventHandler(DsDocument oChangedDoc, bool bIsLocked);

        public event WorksharedFileChangedEventHandler WorksharedFileChanged;
        public event WorksharedFileLockedEventHandler WorksharedFileLocked;

        #region members
        private PWProvider m_pProvider;
        private string m_sWorkDirFilePath = "";
        private ArrayList m_alPermissionDocs = new ArrayList();
        #endregion

        public DsDocument(PWProvider pProvider, DocType doctype)
        {
            m_pProvider = pProvider;
            DocType = doctype;
        }

        #region Identity and state
        public long DocID { get; set; }
        public IntPtr AppID { get; set; }
        public string DocumentODMAID { get; set; }
        public DocType DocType { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsRemote { get; set; }
        public bool IsNew { get; set; }
        public bool IsOpenInRevit { get; set; }
        public bool Disposed { get; set; }

        /// <summary>
        /// The central file of a local copy.
        /// </summary>
        public DsDocument CentralFile { get; set; }

        /// <summary>
        /// The permission documents of a central file.
        /// </summary>
        public ArrayList PermissionDocs
        {
            get { return m_alPermissionDocs; }
        }

        /// <summary>
        /// The local copy in the working directory.
        /// </summary>
        public string WorkDirFilePath
        {
            get { return m_sWorkDirFilePath; }
            set { m_sWorkDirFilePath = value ?? ""; }
        }

        /// <summary>
        /// The path the host sees: on the mapped drive for a server document.
        /// </summary>
        public string AppFilePath
        {
            get { return IsRemote ? DocStorage.Instance.GetAppPath(WorkDirFilePath, DocType) : WorkDirFilePath; }
        }
        #endregion

        #region Server operations
        /// <summary>
        /// Releases the local copy on the server; the document is disposed afterwards.
        /// </summary>
        public void Close()
        {
            StartPolling(false);
            if (IsRemote && !Disposed)
            {
                m_pProvider.CloseDocument(WorkDirFilePath);
            }
            Disposed = true;
        }

        /// <summary>
        /// Copies the local copy back to the server as a new version.
        /// </summary>
        /// <param name="bKeepCheckedOut">The document stays checked out (the server copy is only updated).</param>
        /// <param name="bSilent">A failure is not logged.</param>
        /// <param name="bCloseDocument">The document is disposed afterwards.</param>
        /// <param name="bDeleteLocalCopy">The local copy is removed afterwards.</param>
        public ErrStatus CheckIn(bool bKeepCheckedOut, bool bSilent, bool bCloseDocument, bool bDeleteLocalCopy)
        {
            if (!IsRemote || IsReadOnly || Disposed || !m_pProvider.CheckInDocument(WorkDirFilePath, bKeepCheckedOut))
            {
                if (!bSilent)
                {
                    Logger.WriteError("Check-in failed: " + WorkDirFilePath);
                }
                return ErrStatus.Fail;
            }
            IsNew = false;
            // The own new version is no change to poll for
            m_iServerVersion = m_pProvider.GetDocumentVersion(DocumentODMAID);
            if (bDeleteLocalCopy)
            {
                System.IO.File.Delete(WorkDirFilePath);
            }
            Disposed = bCloseDocument;
            return ErrStatus.OK;
        }

        /// <summary>
        /// Removes the document from the server.
        /// </summary>
        public void DeleteFromServer()
        {
            m_pProvider.DeleteDocument(WorkDirFilePath);
            Disposed = true;
        }
        #endregion

        #region Worksharing
        private System.Threading.Timer m_oPollingTimer;
        private int m_iServerVersion;
        private bool m_bLockedByOther;
        private System.Collections.Generic.Dictionary<ulong, ReferenceInfo> m_LocalRefSetToAdd = new System.Collections.Generic.Dictionary<ulong, ReferenceInfo>();

        public long LastPermissionFileAccessTime { get; set; }
        public long LastPermissionFileCheckoutErrorTime { get; set; }
        public bool WritingPermissionDocuments { get; private set; }
        public bool PermissionsCheckinThreadStarted { get; private set; }

        /// <summary>
        /// The document can be updated on the server: no other user holds it.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                string sOwner = m_pProvider.GetDocumentOwner(DocumentODMAID);
                return sOwner == "" || sOwner == m_pProvider.GetUserName();
            }
        }

        /// <summary>
        /// Opens the permission documents stored beside a central file as
        /// "central name without extension_permission file name"; missing ones are created on the
        /// server when bCreate is set, else the central file has none.
        /// </summary>
        public bool InitializePermissionDocuments(bool bCreate)
        {
            PermissionDocs.Clear();
            foreach (string sName in PermissionFiles.Names)
            {
                string sPermPath = System.IO.Path.GetDirectoryName(WorkDirFilePath) + "\\" +
                                   System.IO.Path.GetFileNameWithoutExtension(WorkDirFilePath) + "_" + sName;
                DsDocument oPermDoc = null;
                if (m_pProvider.IsDocumentExists(sPermPath))
                {
                    oPermDoc = DocStorage.Instance.OpenDocumentByAppPath(DocStorage.Instance.GetAppPath(sPermPath, DocType.Permission), DocType.Permission, true);
                }
                else if (bCreate)
                {
                    System.IO.File.WriteAllBytes(sPermPath, new byte[0]);
                    oPermDoc = DocStorage.Instance.CreateDocument(sPermPath, DocType.Permission);
                    if (oPermDoc != null && oPermDoc.CheckIn(false, false, false, false) == ErrStatus.OK)
                    {
                        oPermDoc.IsReadOnly = true;
                    }
                }
                if (oPermDoc == null || !oPermDoc.IsReadOnly)
                {
                    Logger.WriteError("Permission document is not available: " + sPermPath);
                    return false;
                }
                PermissionDocs.Add(oPermDoc);
            }
            return true;
        }

        /// <summary>
        /// Checks all permission documents out, or none of them.
        /// </summary>
        public ErrStatus CheckoutPermissionDocuments()
        {
            foreach (DsDocument oPermDoc in PermissionDocs)
            {
                bool bReadOnly = false, bCancelled = false;
                if (m_pProvider.OpenDocumentReadWrite(oPermDoc.DocumentODMAID, ref bReadOnly, true, ref bCancelled, true) == "")
                {
                    foreach (DsDocument oOutDoc in PermissionDocs)
                    {
                        if (!oOutDoc.IsReadOnly)
                        {
                            m_pProvider.CloseDocument(oOutDoc.WorkDirFilePath);
                            oOutDoc.IsReadOnly = true;
                        }
                    }
                    return ErrStatus.Fail;
                }
                oPermDoc.IsReadOnly = false;
            }
            return ErrStatus.OK;
        }

        /// <summary>
        /// Checks the permission documents back in once the host has left them alone for
        /// Configuration.PermissionIdleInterval.
        /// </summary>
        public void StartPermissionFileCheckInThread()
        {
            PermissionsCheckinThreadStarted = true;
            new System.Threading.Thread(() =>
            {
                while (DateTime.Now.Ticks < LastPermissionFileAccessTime + TimeSpan.TicksPerMillisecond * Configuration.PermissionIdleInterval)
                {
                    System.Threading.Thread.Sleep(100);
                }
                WritingPermissionDocuments = true;
                foreach (DsDocument oPermDoc in PermissionDocs)
                {
                    if (oPermDoc.CheckIn(false, false, false, false) == ErrStatus.OK)
                    {
                        oPermDoc.IsReadOnly = true;
                    }
                }
                WritingPermissionDocuments = false;
                PermissionsCheckinThreadStarted = false;
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The user who holds a permission document, or "".
        /// </summary>
        public string GetPermissionDocumentsOwnerName()
        {
            foreach (DsDocument oPermDoc in PermissionDocs)
            {
                string sOwner = m_pProvider.GetDocumentOwner(oPermDoc.DocumentODMAID);
                if (sOwner != "" && sOwner != m_pProvider.GetUserName())
                {
                    return sOwner;
                }
            }
            return "";
        }

        /// <summary>
        /// Polls the server for the document every Configuration.PollingInterval: a newer version
        /// raises WorksharedFileChanged, another user taking or releasing it WorksharedFileLocked.
        /// </summary>
        public void StartPolling(bool bStart)
        {
            if (m_oPollingTimer != null)
            {
                m_oPollingTimer.Dispose();
                m_oPollingTimer = null;
            }
            if (bStart)
            {
                m_iServerVersion = m_pProvider.GetDocumentVersion(DocumentODMAID);
                m_bLockedByOther = !IsWritable;
                m_oPollingTimer = new System.Threading.Timer(Poll, null, Configuration.PollingInterval, Configuration.PollingInterval);
            }
        }

        public void UpdatePollingIntervals()
        {
            if (m_oPollingTimer != null)
            {
                m_oPollingTimer.Change(Configuration.PollingInterval, Configuration.PollingInterval);
            }
        }

        private void Poll(object state)
        {
            int iVersion = m_pProvider.GetDocumentVersion(DocumentODMAID);
            bool bLocked = !IsWritable;
            if (iVersion > m_iServerVersion)
            {
                m_iServerVersion = iVersion;
                if (WorksharedFileChanged != null)
                {
                    WorksharedFileChanged(this);
                }
            }
            if (bLocked != m_bLockedByOther)
            {
                m_bLockedByOther = bLocked;
                Logger.WriteLockUnlockNotification(System.IO.Path.GetFileName(WorkDirFilePath) +
                    (bLocked ? " is locked by " + m_pProvider.GetDocumentOwner(DocumentODMAID) : " is unlocked"), NotificationPriority.normal);
                if (WorksharedFileLocked != null)
                {
                    WorksharedFileLocked(this, bLocked);
                }
            }
        }

        /// <summary>
        /// A link among those the local copy has added.
        /// </summary>
        public ReferenceInfo GetRefInfoFromLocalRefSetToAdd(ulong uiLinkID)
        {
            ReferenceInfo oRefInfo;
            return m_LocalRefSetToAdd.TryGetValue(uiLinkID, out oRefInfo) ? oRefInfo : null;
        }
        #endregion
    }
    #endregion
}
