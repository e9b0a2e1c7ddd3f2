using Autodesk.Revit.UI;

namespace PWRevitIntegr
{
    public static class Utils
    {
        /// <summary>
        /// The DsDocument of the host's active document, or null.
        /// </summary>
        public static DS.DsDocument GetActiveDsDocument()
        {
            UIDocument oActive = RevitPlugin.Instance.Application.ActiveUIDocument;
            return oActive == null ? null : DS.DocStorage.Instance.GetDocumentByAppPath(oActive.Document.PathName);
        }
    }
}
