/*
 * Builds a host user interface for the plug-in tests. Start shuts down any earlier plug-in, resets
 * the server, and clears the ribbon and application menu. It then adds an Architecture tab with
 * Open and Wall, a menu Open and one recent-file item, and starts a new RevitPlugin on the
 * server's window. Every host command uses RibbonGenericHandler, whose CommandRun event is
 * recorded in CommandsRun, so tests see which host commands actually ran.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using DS.Tests;
using UIFramework;

namespace PWRevitIntegr.Tests
{
    /// <summary>
    /// Plays the host: a ribbon with two of its own commands, an application menu, and the plug-in
    /// started through OnStartup on an empty server.
    /// </summary>
    public static class Host
    {
        public static readonly List<string> CommandsRun = new List<string>();
        public static RibbonButton Open, Wall, MenuOpen;
        public static ApplicationMenuItem Recent;
        public static UIControlledApplication App;
        public static RevitPlugin Plugin;

        static Host()
        {
            // The subscription is made once for the process; Start only clears the list.
            RibbonGenericHandler.CommandRun += id => CommandsRun.Add(id);
        }

        public static RevitPlugin Start()
        {
            // The earlier plug-in is shut down first, so its hooks on the old items do not carry
            // into the next test.
            if (Plugin != null)
            {
                Plugin.OnShutdown(App);
            }
            Server.Reset();
            CommandsRun.Clear();
            ComponentManager.Ribbon.Tabs.Clear();
            ComponentManager.ApplicationMenu.Items.Clear();
            Open = new RibbonButton { Id = Constants.HostOpenCommandId, Text = "Open", CommandHandler = new RibbonGenericHandler() };
            Wall = new RibbonButton { Id = "ID_OBJECTS_WALL", Text = "Wall", CommandHandler = new RibbonGenericHandler() };
            RvtRibbonTab tab = new RvtRibbonTab { Title = "Architecture" };
            RvtRibbonPanel panel = new RvtRibbonPanel();
            panel.Source.Items.Add(Open);
            panel.Source.Items.Add(Wall);
            tab.Panels.Add(panel);
            ComponentManager.Ribbon.Tabs.Add(tab);
            // The menu Open carries the host's open command ID in its ControlHelperExtension tag,
            // while its own ID differs.
            MenuOpen = new RibbonButton { Id = "ID_APPMENU_OPEN", Text = "Open", Tag = new ControlHelperExtension { CommandId = Constants.HostOpenCommandId }, CommandHandler = new RibbonGenericHandler() };
            Recent = new ApplicationMenuItem { Id = "ID_FILE_MRU_FIRST", Text = "model.rvt", CommandHandler = new RibbonGenericHandler() };
            ComponentManager.ApplicationMenu.Items.Add(MenuOpen);
            ComponentManager.ApplicationMenu.Items.Add(Recent);

            App = new UIControlledApplication(Server.Window.Handle);
            Plugin = new RevitPlugin();
            Plugin.OnStartup(App);
            return Plugin;
        }

        /// <summary>Clicks while the host's own commands throw, and expects the exception.</summary>
        public static void ClickWhileTheHostThrows(System.Action click)
        {
            // The throwing handler is removed in finally, so later clicks run the host's commands
            // normally even if the assertion fails.
            System.Action<string> fail = id => { throw new System.InvalidOperationException(id); };
            RibbonGenericHandler.CommandRun += fail;
            try
            {
                Xunit.Assert.Throws<System.InvalidOperationException>(click);
            }
            finally
            {
                RibbonGenericHandler.CommandRun -= fail;
            }
        }

        /// <summary>The plug-in's button with the caption of a resource.</summary>
        public static RibbonCommandItem Button(string sResource)
        {
            string sCaption = Plugin.GetResources().GetString(sResource);
            // The add-in's buttons are looked up by caption in the first panel of the Add-Ins tab;
            // Single throws when none or several match.
            return (RibbonCommandItem)ComponentManager.Ribbon.Tabs.Single(t => t.Title == "Add-Ins").Panels[0].Source.Items.Single(i => i.Text == sCaption);
        }
    }
}
