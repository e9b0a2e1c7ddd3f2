using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DS;

namespace PWRevitIntegr
{
    #region Panel commands
    /// <summary>
    /// A command of the plug-in's panel, run by the host as an external command.
    /// </summary>
    public abstract class PanelCommand : CommandBase, IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Execute();
            return Result.Succeeded;
        }
    }

    public class HelpCommand : PanelCommand
    {
        public override void Execute()
        {
            DocStorage.Instance.ShowHelp(Constants.HelpTopic);
        }
    }

    public class EnableIntegrationCommand : PanelCommand
    {
        public override void Execute()
        {
            DocStorage.Instance.IntegrationEnabled = true;
            RevitUI.UpdateIntegrationState();
        }
    }

    public class DisableIntegrationCommand : PanelCommand
    {
        public override void Execute()
        {
            DocStorage.Instance.IntegrationEnabled = false;
            RevitUI.UpdateIntegrationState();
        }
    }

    /// <summary>
    /// Checks the active document in and keeps it checked out.
    /// </summary>
    public class UpdateServerCopyCommand : PanelCommand
    {
        public override void Execute()
        {
            Utils.GetActiveDsDocument().CheckIn(true, false, false, false);
        }
    }

    /// <summary>
    /// Updates the local copies of the server documents that the active document links.
    /// </summary>
    public class ReloadLinksCommand : PanelCommand
    {
        public override void Execute()
        {
            foreach (string sLink in Utils.GetActiveDocumentServerLinks())
            {
                DocStorage.Instance.UpdateLocalCopyByAppPath(sLink);
            }
        }
    }

    /// <summary>
    /// Shows the active document's server moniker and state.
    /// </summary>
    public class DocumentPropertiesCommand : PanelCommand
    {
        public override void Execute()
        {
            DsDocument oDoc = Utils.GetActiveDsDocument();
            System.Resources.ResourceSet lResources = RevitPlugin.Instance.GetResources();
            MessageBox.Show(DocStorage.Instance.AppWindow,
                            DocStorage.Instance.GetDocumentMoniker(oDoc.DocumentODMAID) + Environment.NewLine +
                            lResources.GetString(oDoc.IsReadOnly ? Constants.LSID_ReadOnly : Constants.LSID_CheckedOut),
                            lResources.GetString(Constants.LSID_RibbonBtnDocProp));
        }
    }

    /// <summary>
    /// Edits the storage's settings.
    /// </summary>
    public class OptionsCommand : PanelCommand
    {
        public override void Execute()
        {
            using (OptionsForm oForm = new OptionsForm(RevitPlugin.Instance.GetResources()))
            {
                if (oForm.ShowDialog(DocStorage.Instance.AppWindow) == DialogResult.OK)
                {
                    oForm.Apply();
                    Configuration.Save();
                    DocStorage.Instance.UpdatePollingIntevalsForAllDocuments();
                }
            }
        }
    }

    /// <summary>
    /// The host's own Open, from disk.
    /// </summary>
    public class OpenLocalProjectCommand : PanelCommand
    {
        public override void Execute()
        {
            RevitPlugin.Instance.RunHostOpen();
        }
    }
    #endregion

    /// <summary>
    /// Replaces the host's Open: the server's open dialog, then the chosen document in the host.
    /// </summary>
    public class OpenCommand : CommandBase
    {
        public override void Execute()
        {
            DsDocument oDoc = null;
            switch (DocStorage.Instance.OpenFileDialog(ref oDoc, false, "Open", Constants.OpenDialogFilters))
            {
                case ErrStatus.OK:
                    RevitPlugin.Instance.OpenInHost(oDoc);
                    break;
                case ErrStatus.OpenFromDisk:
                    RevitPlugin.Instance.RunHostOpen();
                    break;
            }
        }
    }
}
