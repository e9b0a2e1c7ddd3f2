using System;

using UIFramework;
using Autodesk.Windows;

namespace PWRevitIntegr
{
    public partial class RevitRibbonHookHandler
    {
        #region functions
        /// <summary>
        /// Attaches the menu event handler, so the application menu's items are hooked when it opens.
        /// </summary>
        public void AttachHandler()
        {
            Autodesk.Windows.ComponentManager.ApplicationMenu.Opening += m_pMenuShowHandler;
        }

        /// <summary>
        /// Puts the hook on the panel's command items that the host's generic handler runs.
        /// </summary>
        /// <param name="pRP">The source ribbon panel you want to process.</param>
        void ProcessRibbonPanel(RibbonPanel pRP)
        {
            foreach (RibbonItem item in pRP.Source.Items)
                HookItem(item);
        }

        /// <summary>
        /// Callback of the application menu's opening: hooks its items.
        /// </summary>
        void MenuShow(object sender, EventArgs e)
        {
            foreach (RibbonItem item in Autodesk.Windows.ComponentManager.ApplicationMenu.Items)
                HookItem(item);
        }

        void HookItem(RibbonItem item)
        {
            RibbonCommandItem cmdItem = item as RibbonCommandItem;
            if (cmdItem != null && cmdItem.CommandHandler is RibbonGenericHandler)
                cmdItem.CommandHandler = this;
        }
        #endregion
    }
}
