using System.Collections.Generic;
using System.Linq;
using System.Resources;

namespace PWRevitIntegr
{
    /// <summary>
    /// State of the plug-in's panel.
    /// </summary>
    public static class RevitUI
    {
        /// <summary>The panel's buttons, as the host's ribbon holds them.</summary>
        internal static readonly List<Autodesk.Windows.RibbonCommandItem> Buttons = new List<Autodesk.Windows.RibbonCommandItem>();

        /// <summary>
        /// A server document whose host document links files on the mapped drive.
        /// </summary>
        public static bool IsReloadLinksEnabled(DS.DsDocument oDoc)
        {
            return oDoc.IsRemote && Utils.GetActiveDocumentServerLinks().Any();
        }

        /// <summary>
        /// Shows the enable button while integration is off and the disable button while it is on.
        /// </summary>
        public static bool UpdateIntegrationState()
        {
            ResourceSet lResources = RevitPlugin.Instance.GetResources();
            bool bEnabled = DS.DocStorage.Instance.IntegrationEnabled;
            foreach (Autodesk.Windows.RibbonCommandItem oButton in Buttons)
            {
                if (oButton.Text == lResources.GetString(Constants.LSID_RibbonBtnEnableIntegration))
                    oButton.IsVisible = !bEnabled;
                else if (oButton.Text == lResources.GetString(Constants.LSID_RibbonBtnDisableIntegration))
                    oButton.IsVisible = bEnabled;
            }
            return true;
        }

        /// <summary>
        /// Re-evaluates the plug-in's buttons after the storage's state changed.
        /// </summary>
        public static void ValidateRibbonState()
        {
            UpdateIntegrationState();
        }
    }
}
