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
        public long LastPermissionFileAccessTime { get; set; }
        public long LastPermissionFileCheckoutErrorTime { get; set; }
        public bool WritingPermissionDocuments { get; private set; }
        public bool PermissionsCheckinThreadStarted { get; private set; }

        public bool IsWritable
        {
            get { throw new NotImplementedException(); }
        }

        public bool InitializePermissionDocuments(bool bCreate)
        {
            throw new NotImplementedException();
        }

        public ErrStatus CheckoutPermissionDocuments()
        {
            throw new NotImplementedException();
        }

        public void StartPermissionFileCheckInThread()
        {
            throw new NotImplementedException();
        }

        public string GetPermissionDocumentsOwnerName()
        {
            throw new NotImplementedException();
        }

        public void StartPolling(bool bStart)
        {
            throw new NotImplementedException();
        }

        public void UpdatePollingIntervals()
        {
            throw new NotImplementedException();
        }

        public ReferenceInfo GetRefInfoFromLocalRefSetToAdd(ulong uiLinkID)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
    #endregion
}
