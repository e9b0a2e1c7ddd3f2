/*
 * Gathers string constants: keys of the plug-in's string resources, the host's Open command id
 * that OpenCommand is registered under, the help topic, and the filter list passed to the server's
 * open dialog.
 */
namespace PWRevitIntegr
{
    /// <summary>
    /// Names of the plug-in's string resources and the host's command ids it uses.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Each LSID value equals its constant's name. RevitPlugin also uses the button keys as the
        /// buttons' internal names.
        /// </summary>
        public const string LSID_PanelName = "LSID_PanelName";
        public const string LSID_RibbonBtnOpenLocalProject = "LSID_RibbonBtnOpenLocalProject";
        public const string LSID_RibbonBtnOpt = "LSID_RibbonBtnOpt";
        public const string LSID_RibbonBtnHelp = "LSID_RibbonBtnHelp";
        public const string LSID_RibbonBtnEnableIntegration = "LSID_RibbonBtnEnableIntegration";
        public const string LSID_RibbonBtnDisableIntegration = "LSID_RibbonBtnDisableIntegration";
        public const string LSID_RibbonBtnReloadXref = "LSID_RibbonBtnReloadXref";
        public const string LSID_RibbonBtnUpdateServerCopy = "LSID_RibbonBtnUpdateServerCopy";
        public const string LSID_RibbonBtnDocProp = "LSID_RibbonBtnDocProp";
        public const string LSID_CheckedOut = "LSID_CheckedOut";
        public const string LSID_ReadOnly = "LSID_ReadOnly";

        /// <summary>The host's Open command.</summary>
        public const string HostOpenCommandId = "ID_REVIT_FILE_OPEN";
        public const string HelpTopic = "RevitIntegration";
        /// <summary>
        /// Entries are separated by ';', each a caption with its pattern in parentheses.
        /// </summary>
        public const string OpenDialogFilters = "Project Files (*.rvt);Family Files (*.rfa);Template Files (*.rte);Family Template Files (*.rft)";
    }
}
