namespace DS
{
    #region Enumerations
    /// <summary>
    /// Kind of a document that the storage handles.
    /// </summary>
    public enum DocType
    {
        Unknown, Project, Family, FamilyTemplate, ProjTemplate, CADLink, RVTLink, MarkupLink, BuildingComp,
        IFC, ImportIFC, Image, Decal, DGNSeed, ExportLayers, TextFile, LinetypesFile, PatternsFile, LibraryFile,
        ImportView2D, GbXML, RevitType, Permission, CentralFile, LocalCopy, ManagedNotFound, ServerNotFoundInRWA
    }

    /// <summary>
    /// Result of a storage call; OK, Cancel and OpenFromDisk share their numbers with PWIntegratorNet.FileDialogResult.
    /// </summary>
    public enum ErrStatus { OK = 0, Fail = 1, Cancel = 2, OpenFromDisk = 3 }

    /// <summary>
    /// Answer to the host about a permission file it is about to modify.
    /// </summary>
    public enum PermResult { AllowOpenIgnoreClose, AllowOpenNotifyClose, DenyOpen }

    public enum RevitVer { R2010, R2011, R2012, R2013, R2014 }

    /// <summary>
    /// Levels of notifications, in rising order.
    /// </summary>
    public enum NotificationPriority { unknown, low, normal, high }
    #endregion
}
