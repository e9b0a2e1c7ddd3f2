/*
 * Acts as the add-in's startup and shutdown object. OnStartup records itself as Instance and links
 * the storage singleton to the host's main window. It then subscribes to two storage events,
 * routes Logger notifications to a NotificationWindow, builds the ribbon panel, registers
 * OpenCommand for the host's Open id and attaches the ribbon hook. OnShutdown detaches the hook
 * and the subscriptions and uninitializes the storage. Commands reach the plug-in through the
 * static Instance, so they depend on OnStartup having run.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using DS;

namespace PWRevitIntegr
{
    /// <summary>
    /// The host's entry point of the plug-in.
    /// </summary>
    public class RevitPlugin : IExternalApplication
    {
        #region members
        /// <summary>
        /// Resources named PWRevitIntegr.Resources in this assembly; GetResources picks the
        /// culture.
        /// </summary>
        private static readonly ResourceManager s_oResources = new ResourceManager("PWRevitIntegr.Resources", typeof(RevitPlugin).Assembly);
        private RevitRibbonHookHandler m_oHookHandler;
        /// <summary>
        /// The delegates are kept in fields so that OnShutdown can remove these same instances with
        /// -=. A new lambda would not match and would stay subscribed.
        /// </summary>
        private DocStorage.OpenDocFromPWEventHandler m_oOpenDocHandler;
        private EventHandler m_oValidateRibbonHandler;

        /// <summary>The panel's buttons: caption resource and command class.</summary>
        private static readonly string[,] s_Buttons = {
            { Constants.LSID_RibbonBtnOpenLocalProject, typeof(OpenLocalProjectCommand).FullName },
            { Constants.LSID_RibbonBtnUpdateServerCopy, typeof(UpdateServerCopyCommand).FullName },
            { Constants.LSID_RibbonBtnReloadXref, typeof(ReloadLinksCommand).FullName },
            { Constants.LSID_RibbonBtnDocProp, typeof(DocumentPropertiesCommand).FullName },
            { Constants.LSID_RibbonBtnEnableIntegration, typeof(EnableIntegrationCommand).FullName },
            { Constants.LSID_RibbonBtnDisableIntegration, typeof(DisableIntegrationCommand).FullName },
            { Constants.LSID_RibbonBtnOpt, typeof(OptionsCommand).FullName },
            { Constants.LSID_RibbonBtnHelp, typeof(HelpCommand).FullName } };
        #endregion

        public static RevitPlugin Instance { get; private set; }
        public UIControlledApplication Application { get; private set; }
        public NotificationWindow NotificationWindow { get; private set; }
        public bool CommandInProgress { get; set; }
        public bool OpenFromDiskOrRecentListStarted { get; set; }

        /// <summary>
        /// The plug-in's strings for the server's culture.
        /// </summary>
        public ResourceSet GetResources()
        {
            // With tryParents set, a culture that has no resources falls back through its parent
            // cultures to the neutral resources.
            return s_oResources.GetResourceSet(DocStorage.Instance.PWCulture, true, true);
        }

        public Result OnStartup(UIControlledApplication application)
        {
            Instance = this;
            Application = application;
            DocStorage.ApplicationHwnd = application.MainWindowHandle;
            // No storage is built when the server's client cannot be initialized.
            if (DocStorage.Instance == null)
                return Result.Failed;
            // Control.FromHandle returns null unless the handle belongs to a Windows Forms
            // control.
            DocStorage.Instance.AppWindow = Control.FromHandle(application.MainWindowHandle);
            m_oOpenDocHandler = (sender, oDoc) => OpenInHost(oDoc);
            m_oValidateRibbonHandler = (sender, e) => RevitUI.ValidateRibbonState();
            DocStorage.Instance.OpenDocFromPWEvent += m_oOpenDocHandler;
            DocStorage.Instance.ValidateRibbonStateEvent += m_oValidateRibbonHandler;
            NotificationWindow = new NotificationWindow();
            // From here on, each notification is added to this window's list and written to the
            // console.
            Logger.SetNotificationWindow(NotificationWindow);

            CreatePanel();
            // CommandsRegistry keys on this id, and a second Register under it would replace this
            // command.
            CommandsRegistry.Register(Constants.HostOpenCommandId, new OpenCommand());
            m_oHookHandler = new RevitRibbonHookHandler();
            m_oHookHandler.ProcessRibbonTabs(Autodesk.Windows.ComponentManager.Ribbon.Tabs);
            m_oHookHandler.AttachHandler();
            RevitUI.UpdateIntegrationState();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Reverses OnStartup: the hook first, then both event subscriptions, then the storage.
            m_oHookHandler.DetachHandler();
            DocStorage.Instance.OpenDocFromPWEvent -= m_oOpenDocHandler;
            DocStorage.Instance.ValidateRibbonStateEvent -= m_oValidateRibbonHandler;
            DocStorage.Instance.Uninitialize();
            return Result.Succeeded;
        }

        /// <summary>
        /// Creates the plug-in's panel through the host's add-in calls and puts a
        /// RevitCustomCMDHandler on each of its buttons.
        /// </summary>
        private void CreatePanel()
        {
            ResourceSet lResources = GetResources();
            RibbonPanel oPanel = Application.CreateRibbonPanel(lResources.GetString(Constants.LSID_PanelName));
            // GetLength(0) counts the rows, eight buttons here. Column 0 is the caption key, also
            // used as the button's internal name. Column 1 is the full name of the command class
            // that the host creates from this assembly.
            for (int i = 0; i < s_Buttons.GetLength(0); ++i)
            {
                oPanel.AddItem(new PushButtonData(s_Buttons[i, 0], lResources.GetString(s_Buttons[i, 0]), typeof(RevitPlugin).Assembly.Location, s_Buttons[i, 1]));
            }
            // Cleared first so that a repeated call keeps no stale buttons.
            RevitUI.Buttons.Clear();
            // Walks the host's lower-level ribbon model for a panel whose title equals the new
            // panel's name and gives each of its items a RevitCustomCMDHandler.
            foreach (Autodesk.Windows.RibbonTab oTab in Autodesk.Windows.ComponentManager.Ribbon.Tabs)
                foreach (Autodesk.Windows.RibbonPanel oHostPanel in oTab.Panels)
                    if (oHostPanel.Source.Title == oPanel.Name)
                        foreach (Autodesk.Windows.RibbonItem oItem in oHostPanel.Source.Items)
                        {
                            // The cast throws for an item that is not a RibbonCommandItem; the
                            // code above adds only push buttons to this panel.
                            Autodesk.Windows.RibbonCommandItem oButton = (Autodesk.Windows.RibbonCommandItem)oItem;
                            oButton.CommandHandler = new RevitCustomCMDHandler();
                            RevitUI.Buttons.Add(oButton);
                        }
        }

        /// <summary>
        /// Opens a storage document in the host and makes it the active one.
        /// </summary>
        public void OpenInHost(DsDocument oDoc)
        {
            Application.OpenAndActivateDocument(oDoc.AppFilePath);
            // Set only after the host call returns, so an exception from it leaves the flag
            // unchanged.
            oDoc.IsOpenInRevit = true;
        }

        /// <summary>
        /// Runs the host's own Open, which opens from disk.
        /// </summary>
        public void RunHostOpen()
        {
            // The flag is true only while the host's Open runs, and finally clears it even if
            // Execute throws.
            OpenFromDiskOrRecentListStarted = true;
            try
            {
                // Invokes the host's command by handing a generic ribbon handler a new button that
                // carries the Open id, the same id that OpenCommand is registered under.
                new UIFramework.RibbonGenericHandler().Execute(new Autodesk.Windows.RibbonButton { Id = Constants.HostOpenCommandId });
            }
            finally
            {
                OpenFromDiskOrRecentListStarted = false;
            }
        }
    }
}
