// Stand-in for the CAD host (not rebuilt): only the members the plug-in calls, plain. The host's
// ribbon keeps its items in observable collections; its generic handler stands for the host's own
// commands and only reports the command it was asked to run; its add-in handler runs the add-in
// command bound to the item's command id.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public object Tag { get; set; }
        public bool IsVisible { get; set; } = true;
        public virtual bool IsEnabled { get { return true; } }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }

        public override bool IsEnabled
        {
            get { return CommandHandler == null || CommandHandler.CanExecute(this); }
        }

        /// <summary>The user clicks the item.</summary>
        public void Click()
        {
            if (IsVisible && IsEnabled && CommandHandler != null)
            {
                CommandHandler.Execute(this);
            }
        }
    }

    public class RibbonButton : RibbonCommandItem { }
    public class ApplicationMenuItem : RibbonButton { }
    public class RibbonItemCollection : ObservableCollection<RibbonItem> { }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; } = new RibbonPanelSource();
    }

    public class RibbonPanelCollection : ObservableCollection<RibbonPanel> { }

    public class RibbonTab
    {
        public string Title { get; set; }
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public class RibbonTabCollection : ObservableCollection<RibbonTab> { }

    public class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
    }

    public class ApplicationMenu
    {
        public event EventHandler<EventArgs> Opening;
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();

        /// <summary>The user opens the menu.</summary>
        public void Open()
        {
            if (Opening != null)
            {
                Opening(this, EventArgs.Empty);
            }
        }
    }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
        public static ApplicationMenu ApplicationMenu { get; } = new ApplicationMenu();
    }
}

namespace UIFramework
{
    using Autodesk.Windows;

    public class RvtRibbonTab : RibbonTab { }
    public class RvtRibbonPanel : RibbonPanel { }

    /// <summary>Names the command that an item stands for.</summary>
    public class ControlHelperExtension
    {
        public string CommandId { get; set; }
    }

    public static class ControlHelper
    {
        public static string GetCommandId(RibbonItem item)
        {
            ControlHelperExtension ext = item.Tag as ControlHelperExtension;
            return ext != null ? ext.CommandId : item.Id;
        }
    }

    /// <summary>
    /// The host's handler of its own commands: reports the command it runs.
    /// </summary>
    public class RibbonGenericHandler : ICommand
    {
        public static event Action<string> CommandRun;
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            string sId = ControlHelper.GetCommandId((RibbonItem)parameter);
            Console.WriteLine("[host] runs its command " + sId);
            if (CommandRun != null)
            {
                CommandRun(sId);
            }
        }
    }

    /// <summary>
    /// The host's handler of add-in buttons.
    /// </summary>
    public class CustomRibbonItemHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return UIFrameworkServices.ExternalCommandHelper.CanExecute(ControlHelper.GetCommandId((RibbonItem)parameter));
        }

        public void Execute(object parameter)
        {
            UIFrameworkServices.ExternalCommandHelper.executeExternalCommand(ControlHelper.GetCommandId((RibbonItem)parameter));
        }
    }
}

namespace UIFrameworkServices
{
    public static class ExternalCommandHelper
    {
        /// <summary>Command id of an add-in button: the assembly and class of its command.</summary>
        internal static readonly Dictionary<string, string[]> Bindings = new Dictionary<string, string[]>();

        public static bool CanExecute(string sCommandId)
        {
            return Bindings.ContainsKey(sCommandId);
        }

        public static void executeExternalCommand(string sCommandId)
        {
            string[] binding = Bindings[sCommandId];
            IExternalCommand cmd = (IExternalCommand)Assembly.LoadFrom(binding[0]).CreateInstance(binding[1]);
            string sMessage = "";
            cmd.Execute(new ExternalCommandData(), ref sMessage, new ElementSet());
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class Document
    {
        public string PathName { get; set; }
        /// <summary>The files the document links.</summary>
        public List<string> LinkPaths { get; } = new List<string>();
    }

    public class ElementSet { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData { }

    public class PushButtonData
    {
        public string Name, Text, AssemblyName, ClassName;

        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }
    }

    public class PushButton
    {
        public string Name { get; internal set; }
    }

    public class RibbonPanel
    {
        internal Autodesk.Windows.RibbonPanel m_oPanel;

        public string Name { get { return m_oPanel.Source.Title; } }

        /// <summary>Adds a button run by the host's add-in handler and binds its command.</summary>
        public PushButton AddItem(PushButtonData data)
        {
            // Unlike Revit, which throws an ArgumentException when the panel already holds an item
            // of the same name, this stub overwrites the binding for the id and adds a second
            // button.
            string sId = "CustomCtrl_%Add-Ins%" + Name + "%" + data.Name;
            UIFrameworkServices.ExternalCommandHelper.Bindings[sId] = new[] { data.AssemblyName, data.ClassName };
            m_oPanel.Source.Items.Add(new Autodesk.Windows.RibbonButton { Id = sId, Text = data.Text, CommandHandler = new UIFramework.CustomRibbonItemHandler() });
            return new PushButton { Name = data.Name };
        }
    }

    public class UIDocument
    {
        public Document Document { get; internal set; }
    }

    public class UIControlledApplication
    {
        private readonly List<UIDocument> m_Documents = new List<UIDocument>();

        public UIControlledApplication(IntPtr hMainWindow)
        {
            MainWindowHandle = hMainWindow;
        }

        public IntPtr MainWindowHandle { get; private set; }
        public UIDocument ActiveUIDocument { get; private set; }

        /// <summary>Adds a panel to the host's Add-Ins tab.</summary>
        public RibbonPanel CreateRibbonPanel(string sPanelName)
        {
            // Unlike Revit, which throws an ArgumentException when the Add-Ins tab already holds a
            // panel of the same name, this stub adds a second panel under that title.
            Autodesk.Windows.RibbonTab tab = Autodesk.Windows.ComponentManager.Ribbon.Tabs.FirstOrDefault(t => t.Title == "Add-Ins");
            if (tab == null)
            {
                tab = new UIFramework.RvtRibbonTab { Title = "Add-Ins" };
                Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(tab);
            }
            UIFramework.RvtRibbonPanel panel = new UIFramework.RvtRibbonPanel();
            panel.Source.Title = sPanelName;
            tab.Panels.Add(panel);
            return new RibbonPanel { m_oPanel = panel };
        }

        /// <summary>Opens a document, or activates it when it is open already.</summary>
        public UIDocument OpenAndActivateDocument(string sPath)
        {
            UIDocument doc = m_Documents.FirstOrDefault(d => string.Equals(d.Document.PathName, sPath, StringComparison.OrdinalIgnoreCase));
            if (doc == null)
            {
                Console.WriteLine("[host] opens " + sPath);
                doc = new UIDocument { Document = new Document { PathName = sPath } };
                m_Documents.Add(doc);
            }
            ActiveUIDocument = doc;
            return doc;
        }
    }
}
