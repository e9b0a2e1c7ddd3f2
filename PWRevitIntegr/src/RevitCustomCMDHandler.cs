/*
 * Implements ICommand for Revit ribbon items. It decides whether a button is enabled by comparing
 * the item's text with localized resource strings and by checking the active document and whether
 * integration is on. Clicks are passed to a CustomRibbonItemHandler. Buttons are disabled while
 * any plug-in command is in progress, or while this handler's own Execute is running.
 */
using System;
using System.Resources;
using System.Windows.Input;

using UIFramework;
using Autodesk.Revit.UI;
using Autodesk.Windows;

namespace PWRevitIntegr
{
	/// <summary>
	/// Hooks to the Revit Ribbon commands to allow custom commands of the plug-ins.
	/// </summary>
	public class RevitCustomCMDHandler : ICommand
	{
        #region members
		/// 
		/// The old handler
		/// 
        CustomRibbonItemHandler m_Handler;
        /// <summary>
        /// False only while Execute is running the inner handler; CanExecute reads it first so the
        /// item cannot start again during that call.
        /// </summary>
        bool m_bCanExecute;
		#endregion


		#region constructors

		/// <summary>
		/// Constructor.
		/// </summary>
		public RevitCustomCMDHandler()
		{
            m_bCanExecute = true ;
			m_Handler = new CustomRibbonItemHandler();
		}
		#endregion


		#region functions

		/// <summary>
		/// Tells if the command can be executed.
		/// </summary>
		/// <param name="parameter">The parameter.</param>
		/// <returns>false if a command is already in progress or the method of the base class returns false.</returns>
        public virtual bool CanExecute(object parameter)
        {
            // Both busy checks come before any cast, so the item stays disabled whatever the
            // parameter is.
            if (!m_bCanExecute || RevitPlugin.Instance.CommandInProgress)
                return false;

            Autodesk.Windows.RibbonItem item = (Autodesk.Windows.RibbonItem)parameter;
            // A null parameter casts to null and is rejected here.
            if (item == null) return false;

            // Revit's own enablement for the item's command id must agree before any plug-in rule
            // can enable it.
            if (!UIFrameworkServices.ExternalCommandHelper.CanExecute(ControlHelper.GetCommandId(item))) return false;
            
            System.Resources.ResourceSet lResources = RevitPlugin.Instance.GetResources();
            // The same parameter is cast again as a command item so its Text can be matched
            // against the localized button captions.
            Autodesk.Windows.RibbonCommandItem rbnCmdItm = (Autodesk.Windows.RibbonCommandItem)parameter;

            if(rbnCmdItm == null)
                return false;

            // Open Local Project is checked before the active-document test, so it is enabled with
            // integration on even when no document is open.
            if (rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnOpenLocalProject)
                && DS.DocStorage.Instance.IntegrationEnabled)
                return true;

            // Options, Help and the two integration toggles skip the document and integration
            // checks below.
            if (!(rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnOpt) ||
                rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnHelp) ||
                rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnEnableIntegration) ||
                rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnDisableIntegration)))
            {
                // Every other button needs an active document and integration switched on.
                DS.DsDocument lDoc = Utils.GetActiveDsDocument();
                if (lDoc == null)
                    return false;

                if (!DS.DocStorage.Instance.IntegrationEnabled)
                    return false;

                if (rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnReloadXref))
                    return RevitUI.IsReloadLinksEnabled(lDoc);
                else if (rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnUpdateServerCopy))
                {
                    // Updating the server copy needs a remote, writable document whose type is not
                    // ManagedNotFound.
                    if (lDoc.IsRemote &&
                        !lDoc.IsReadOnly &&
                        DS.DocType.ManagedNotFound != lDoc.DocType)
                    {
                        return true;
                    }
                    return false;
                }
                else
                    if (rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnDocProp))
                    {
                        // Document properties are also shown for a local document whose type is
                        // ServerNotFoundInRWA.
                        if (lDoc.IsRemote ||
                            DS.DocType.ServerNotFoundInRWA == lDoc.DocType)
                            return true;
                        else
                            return false;
                    }
                    else if (rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnOpenLocalProject))
                        return true;
            }
            else if (rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnEnableIntegration) ||
                rbnCmdItm.Text == lResources.GetString(Constants.LSID_RibbonBtnDisableIntegration))
                return RevitUI.UpdateIntegrationState();
            else
                return true;


            // Reached when a button needing a document matches none of the captions above, so
            // unknown buttons stay disabled.
            return false;
        }

		/// <summary>
		/// Main function to execute command.
		/// </summary>
		/// <param name="parameter">The parameter.</param>
        public virtual void Execute(object parameter)
        {
            // Set again also when the handler throws, so the button is enabled afterwards.
            m_bCanExecute = false;

            try
            {
                m_Handler.Execute(parameter);
            }
            finally
            {
                m_bCanExecute = true;
            }
        }

		#endregion
        #region events
        public virtual event EventHandler CanExecuteChanged;
        protected virtual void OnCanExecuteChanged(object sender, EventArgs e)
        {
            // Copying the delegate first means the null check and the call use the same handler
            // list, even if a subscriber detaches in between.
            EventHandler eh = CanExecuteChanged;
            if (eh != null)
                eh(sender, e);
        }
        #endregion
    }

}
