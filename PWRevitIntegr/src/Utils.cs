using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// The files on the mapped drive that the host's active document links; none without an active document.
        /// </summary>
        public static IEnumerable<string> GetActiveDocumentServerLinks()
        {
            UIDocument oActive = RevitPlugin.Instance.Application.ActiveUIDocument;
            return oActive == null ? Enumerable.Empty<string>() : oActive.Document.LinkPaths.Where(s => DS.DocStorage.Instance.IsPathStartsWithMapppedDrive(s));
        }
    }
}
