using System;
using System.Windows.Input;

using UIFramework;
using Autodesk.Windows;

namespace PWRevitIntegr
{
    /// <summary>
    /// Hooks to the Revit Ribbon commands to allow custom commands of the plug-ins.
    /// </summary>
    public partial class RevitRibbonHookHandler : ICommand
    {
        #region members
        ///
        /// The old handler
        /// 
        RibbonGenericHandler m_oOldHandler;
        /// <summary>
        /// Kept in a field so that DetachHandler removes the same delegate instance that was
        /// attached; a new delegate would not unsubscribe it.
        /// </summary>
        System.EventHandler<System.EventArgs> m_pMenuShowHandler;

        /// <summary>
        /// These are kept as fields so the same delegate is attached to every collection; each tab
        /// or panel collection gets at most one subscription per call to ProcessRibbonTabs or
        /// ProcessRibbonTab.
        /// </summary>
        System.Collections.Specialized.NotifyCollectionChangedEventHandler m_pRibbonChangedHandler;
        System.Collections.Specialized.NotifyCollectionChangedEventHandler m_pRibbonTabChangedHandler;

        #endregion


        #region constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public RevitRibbonHookHandler()
        {
            m_oOldHandler = new RibbonGenericHandler();
            m_pMenuShowHandler = new EventHandler<EventArgs>(MenuShow);
            m_pRibbonChangedHandler = new System.Collections.Specialized.NotifyCollectionChangedEventHandler(onRibbonChanged);
            m_pRibbonTabChangedHandler = new System.Collections.Specialized.NotifyCollectionChangedEventHandler(onRibbonTabChanged);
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
            // While a plug-in command or a recent-file open is running, every hooked ribbon
            // command reports disabled, so the user cannot start a second command until the flag
            // is cleared.
            if (RevitPlugin.Instance.CommandInProgress)
                return false;
            
            return m_oOldHandler.CanExecute(parameter);
        }

        /// <summary>
        /// Main function to execute command.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        public virtual void Execute(object parameter)
        {
            // With integration off, every command goes straight to the built-in handler and the
            // plug-in registry is never consulted.
            if (!DS.DocStorage.Instance.IntegrationEnabled)
            {
                m_oOldHandler.Execute(parameter);
                return;
            }

            // The cast throws if the parameter is not a RibbonCommandItem, so this path assumes
            // every hooked command passes one.
            string id = ((Autodesk.Windows.RibbonCommandItem)parameter).Id;
            
            if (CommandsRegistry.HasCommand(id))
            {
                CommandBase cmd = CommandsRegistry.GetCommand(id);
                DS.Logger.WriteTrace("CMD STARTED: " + cmd.GetType().Name);

                // The flag is reset also when cmd.Execute throws, so the hooked commands are
                // enabled again afterwards.
                RevitPlugin.Instance.CommandInProgress = true;
                try
                {
                    cmd.Execute();
                }
                finally
                {
                    RevitPlugin.Instance.CommandInProgress = false;
                }

                DS.Logger.WriteTrace("CMD ENDED: " + cmd.GetType().Name);
            }
            // This is a custom command, buttons belonging to PWE ribbon panel or a drop-down button of the PWE panel
            // Process custom commands registered in CommandsRegistry.
            // There is at least 2 cases: custom commands included inside another Ribbon command (drop-down button) and custom commands directly
            // defined in Autodesk.Windows layer.
            else if ( parameter.GetType() == typeof(Autodesk.Windows.RibbonButton) )
            {
                // Only the exact RibbonButton type reaches here; subclasses fall through to the
                // MRU check or the built-in handler.
                Autodesk.Windows.RibbonButton button = (Autodesk.Windows.RibbonButton)parameter;
                if ( null != button.Tag
                     &&
                     ( button.Tag.GetType() == typeof(ControlHelperExtension) )
                     && CommandsRegistry.HasCommand( ((ControlHelperExtension)button.Tag).CommandId ) )
                {
                    // The command id is taken from the ControlHelperExtension tag, because for
                    // these buttons the item Id itself is not registered.
                    CommandBase cmd = CommandsRegistry.GetCommand( ((ControlHelperExtension)button.Tag).CommandId );
                    DS.Logger.WriteTrace("CMD STARTED: " + cmd.GetType().Name);
                    RevitPlugin.Instance.CommandInProgress = true;
                    try
                    {
                        cmd.Execute();
                    }
                    finally
                    {
                        RevitPlugin.Instance.CommandInProgress = false;
                        DS.Logger.WriteTrace("CMD ENDED: " + cmd.GetType().Name);

                        // The ribbon state is revalidated after the command, also when it throws,
                        // since it may have changed the active document's server state.
                        RevitUI.ValidateRibbonState();
                    }
                }
                else
                    m_oOldHandler.Execute(parameter);
            }
            ///
            /// RECENT or in MRU list
            /// Set CommandInProgress to True because we need the behaviour inside the RevitApplication_DocumentClosing() function in RevitApp.cs 
            ///
            else if (id.StartsWith("ID_FILE_MRU", StringComparison.OrdinalIgnoreCase))
            {
                // Both flags stay set for the whole built-in open, so closing handlers that run
                // during it can tell it is a recent-list open; they are cleared in reverse order
                // of setting, also when the built-in open throws.
                RevitPlugin.Instance.CommandInProgress = true;
                RevitPlugin.Instance.OpenFromDiskOrRecentListStarted = true;
                try
                {
                    m_oOldHandler.Execute(parameter);
                }
                finally
                {
                    RevitPlugin.Instance.OpenFromDiskOrRecentListStarted = false;
                    RevitPlugin.Instance.CommandInProgress = false;
                }
            }

            else
                m_oOldHandler.Execute(parameter);
        }

        /// <summary>
        /// Detaches the menu event handler.
        /// </summary>
        
        public void DetachHandler()
        {
            Autodesk.Windows.ComponentManager.ApplicationMenu.Opening -= m_pMenuShowHandler;
        }

        /// <summary>
        /// Process each ribbon tab defined inside a RibbonTabCollection.
        /// </summary>
        /// <param name="pRTC">The source RibbonTabCollection you want to process.</param>
        public void ProcessRibbonTabs(RibbonTabCollection pRTC)
        {
            // Existing tabs are processed before subscribing, so tabs added later are handled by
            // onRibbonChanged instead.
            for (int i = 0; i < pRTC.Count; ++i)
                ProcessRibbonTab(pRTC[i]);
            pRTC.CollectionChanged += m_pRibbonChangedHandler;
        }

        /// <summary>
        /// Callback of ribbon's collection change. 
        /// </summary>
        /// <param name="pRibbonTabCollecton">The ribbon tab collection.</param>
        /// <param name="pArgs">Argument.</param>
        void onRibbonChanged(object pRibbonTabCollecton, System.Collections.Specialized.NotifyCollectionChangedEventArgs pArgs)
        {
            // Only additions are handled; removed or replaced tabs keep whatever handlers they
            // already had.
            if (pArgs.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                RibbonTabCollection source = (RibbonTabCollection)pRibbonTabCollecton;
                // Only the new items are processed; tabs after the insertion point already are.
                for (int i = pArgs.NewStartingIndex; i < pArgs.NewStartingIndex + pArgs.NewItems.Count; ++i)
                {
                    // Exact type matches only; other tab subclasses are skipped.
                    if (typeof(RvtRibbonTab) == source[i].GetType() ||
                       typeof(RibbonTab) == source[i].GetType())
                    {
                        ProcessRibbonTab(source[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Callback of ribbon panel's collection change. 
        /// </summary>
        /// <param name="pRibbonPanelCollecton">The ribbon panel collection.</param>
        /// <param name="pArgs">Argument.</param>
        void onRibbonTabChanged(object pRibbonPanelCollecton, System.Collections.Specialized.NotifyCollectionChangedEventArgs pArgs)
        {
            if (pArgs.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                RibbonPanelCollection source = (RibbonPanelCollection)pRibbonPanelCollecton;
                // As with tabs, only the added panels are processed.
                for (int i = pArgs.NewStartingIndex; i < pArgs.NewStartingIndex + pArgs.NewItems.Count; ++i)
                {
                    if (typeof(RvtRibbonPanel) == source[i].GetType() ||
                       typeof(RibbonPanel) == source[i].GetType())
                    {
                        ProcessRibbonPanel(source[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Process each ribbon panel defined inside a ribbon tab.
        /// </summary>
        /// <param name="pRT">The source ribbon tab you want to process.</param>
        void ProcessRibbonTab(RibbonTab pRT)
        {
            RibbonPanelCollection lPanels = pRT.Panels;
            for (int i = 0; i < lPanels.Count; ++i)
                ProcessRibbonPanel(lPanels[i]);
            // Subscribing after the loop means later panel additions are handled by
            // onRibbonTabChanged, not twice by this loop.
            lPanels.CollectionChanged += m_pRibbonTabChangedHandler;
        }
        #endregion

        #region events
        public virtual event System.EventHandler CanExecuteChanged;
        protected virtual void OnCanExecuteChanged(object sender, System.EventArgs e)
        {
            System.EventHandler eh = CanExecuteChanged;
            if (eh != null)
                eh(sender, e);
        }
        #endregion
    }

}
