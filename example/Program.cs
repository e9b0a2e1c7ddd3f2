// Plays the host's part, and no more: builds a ribbon with a few of the host's own commands and an
// application menu, loads the plug-in through OnStartup, then reads the user's commands from
// standard input (the server replacement's dialogs read from the same input).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using UIFramework;

namespace Example
{
    static class Program
    {
        static IEnumerable<RibbonItem> RibbonItems()
        {
            // Yields every item of every panel on every ribbon tab. It is re-read on each call, so
            // tabs added later by the "tab" command are included.
            return ComponentManager.Ribbon.Tabs.SelectMany(t => t.Panels).SelectMany(p => p.Source.Items);
        }

        static RvtRibbonTab AddTab(string sTitle, params string[] asCommandIds)
        {
            RvtRibbonTab oTab = new RvtRibbonTab { Title = sTitle };
            RvtRibbonPanel oPanel = new RvtRibbonPanel();
            foreach (string sId in asCommandIds)
            {
                // The caption is the id's part after its last underscore: "ID_REVIT_FILE_OPEN"
                // gives "OPEN", and an id with no underscore keeps the whole id. Each button gets
                // a RibbonGenericHandler, the handler type that HookItem replaces with the
                // plug-in's hook.
                oPanel.Source.Items.Add(new RibbonButton { Id = sId, Text = sId.Substring(sId.LastIndexOf('_') + 1), CommandHandler = new RibbonGenericHandler() });
            }
            oTab.Panels.Add(oPanel);
            ComponentManager.Ribbon.Tabs.Add(oTab);
            return oTab;
        }

        static void List(IEnumerable<RibbonItem> items)
        {
            // the enabled state is asked first: asking it may change what is shown
            foreach (var oItem in items.Select(i => new { i.Id, i.Text, i.IsEnabled, Item = i }).ToList().Where(x => x.Item.IsVisible))
            {
                // Only visible items reach this line, so of the enable and disable integration
                // buttons only the one UpdateIntegrationState leaves visible is printed.
                Console.WriteLine("  {0,-40} {1,-22} {2}", oItem.Id, oItem.Text, oItem.IsEnabled ? "enabled" : "disabled");
            }
        }

        /// <summary>
        /// The user at the host's screen: shows each dialog the host puts up and clicks the button
        /// the user names (the first one on an empty line).
        /// </summary>
        static void AnswerDialogs(object sender, EventArgs e)
        {
            // The modal forms are copied to a list first, because clicking a button closes its
            // dialog and changes Application.OpenForms while the loop is still running.
            foreach (Form oDialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                // The message text is read from a non-public field by reflection. A dialog type
                // without that field gives null here, and an empty text is printed.
                System.Reflection.FieldInfo oText = oDialog.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                List<Button> buttons = new List<Button>();
                // Buttons nested inside panels or other containers are found by a breadth-first
                // walk over all child controls.
                Queue<Control> controls = new Queue<Control>(oDialog.Controls.Cast<Control>());
                while (controls.Count > 0)
                {
                    Control oControl = controls.Dequeue();
                    if (oControl is Button) buttons.Add((Button)oControl);
                    foreach (Control oChild in oControl.Controls) controls.Enqueue(oChild);
                }
                Console.WriteLine("[host] dialog '{0}': {1} [{2}]", oDialog.Text, oText == null ? "" : oText.GetValue(oDialog), string.Join("/", buttons.Select(b => b.Text)));
                // At the end of input ReadLine gives null, which becomes an empty answer, so the
                // first button is clicked.
                string sAnswer = (Console.ReadLine() ?? "").Trim();
                (buttons.FirstOrDefault(b => b.Text.Equals(sAnswer, StringComparison.OrdinalIgnoreCase)) ?? buttons.First()).PerformClick();
            }
        }

        [STAThread]
        static void Main()
        {
            // A Windows Forms timer ticks from the message loop, which a modal dialog's ShowDialog
            // runs, so dialogs are answered while the host waits inside them.
            Timer oDialogs = new Timer { Interval = 100 };
            oDialogs.Tick += AnswerDialogs;
            oDialogs.Start();
            // The host's ribbon and application menu are built before OnStartup, so the plug-in
            // finds them already in place when it loads.
            AddTab("Architecture", "ID_REVIT_FILE_OPEN", "ID_REVIT_FILE_SAVE", "ID_OBJECTS_WALL");
            ComponentManager.ApplicationMenu.Items.Add(new RibbonButton { Id = "ID_APPMENU_OPEN", Text = "Open", Tag = new ControlHelperExtension { CommandId = "ID_REVIT_FILE_OPEN" }, CommandHandler = new RibbonGenericHandler() });
            ComponentManager.ApplicationMenu.Items.Add(new ApplicationMenuItem { Id = "ID_FILE_MRU_FIRST", Text = "Recent file 1", CommandHandler = new RibbonGenericHandler() });

            Form oMainWindow = new Form { Text = "Host" };
            UIControlledApplication oApp = new UIControlledApplication(oMainWindow.Handle);
            PWRevitIntegr.RevitPlugin oPlugin = new PWRevitIntegr.RevitPlugin();
            // If startup fails, the program returns without calling OnShutdown.
            if (oPlugin.OnStartup(oApp) != Result.Succeeded)
            {
                Console.WriteLine("[host] the plug-in failed to start");
                return;
            }
            Console.WriteLine("[host] plug-in loaded. Commands: list, click <id or caption>, menu, tab <title>, explorer <dmsNNNNN\\name> [ro], activate <path>, link <path>, quit");

            string sLine;
            // Either "quit" or the end of standard input ends the loop, and only then is the
            // plug-in shut down.
            while ((sLine = Console.ReadLine()) != null && sLine.Trim() != "quit")
            {
                // The line is split into at most two parts, so an argument can hold spaces: "click
                // Recent file 1" gives "click" and "Recent file 1".
                string[] asWords = sLine.Trim().Split(new[] { ' ' }, 2);
                string sArg = asWords.Length > 1 ? asWords[1] : "";
                switch (asWords[0])
                {
                    case "list":
                        List(RibbonItems());
                        break;
                    case "click":
                        // The command searches the ribbon items and the application menu items,
                        // skips hidden ones, and matches either the id or the caption.
                        RibbonCommandItem oItem = RibbonItems().Concat(ComponentManager.ApplicationMenu.Items).OfType<RibbonCommandItem>()
                            .FirstOrDefault(i => i.IsVisible && (i.Id == sArg || i.Text == sArg));
                        if (oItem == null)
                            Console.WriteLine("[host] no such button");
                        else if (!oItem.IsEnabled)
                            Console.WriteLine("[host] " + sArg + " is disabled");
                        else
                            oItem.Click();
                        break;
                    case "menu":
                        // The items are listed after Open, so whatever the menu's opening handlers
                        // changed is what gets printed.
                        ComponentManager.ApplicationMenu.Open();
                        List(ComponentManager.ApplicationMenu.Items);
                        break;
                    case "tab":
                        AddTab(sArg, "ID_" + sArg.ToUpper() + "_TOOL");
                        // Printing the handler type of the new tab's last item shows whether it
                        // still has RibbonGenericHandler or was given the plug-in's hook.
                        Console.WriteLine("[host] tab added; its tool is run by " + ((RibbonCommandItem)RibbonItems().Last()).CommandHandler.GetType().Name);
                        break;
                    case "explorer":
                        // A trailing " ro" asks for read-only and is cut off the path:
                        // "dms00001\a.rvt ro" gives the path "dms00001\a.rvt" with read-only true.
                        // Without it, false is passed, not null.
                        bool bReadOnly = sArg.EndsWith(" ro");
                        PWIntegratorNet.PWProvider.OpenFromExplorer(bReadOnly ? sArg.Substring(0, sArg.Length - 3) : sArg, bReadOnly);
                        break;
                    case "activate":
                        oApp.OpenAndActivateDocument(sArg);
                        break;
                    case "link":
                        if (oApp.ActiveUIDocument == null)
                        {
                            Console.WriteLine("[host] no active document to link to");
                            break;
                        }
                        // LinkPaths is what Utils.GetActiveDocumentServerLinks reads, so linking a
                        // file on the mapped drive can enable the plug-in's reload of links.
                        oApp.ActiveUIDocument.Document.LinkPaths.Add(sArg);
                        Console.WriteLine("[host] " + oApp.ActiveUIDocument.Document.PathName + " links " + sArg);
                        break;
                    default:
                        Console.WriteLine("[host] unknown command");
                        break;
                }
                Console.WriteLine("[host] active document: " + (oApp.ActiveUIDocument == null ? "none" : oApp.ActiveUIDocument.Document.PathName));
            }
            oPlugin.OnShutdown(oApp);
            Console.WriteLine("[host] closed");
        }
    }
}
