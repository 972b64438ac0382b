// Stand-in for the Revit API (Autodesk.Revit.UI): the add-in interfaces, the ribbon kept in lists
// that a host can read back, task dialogs written to the console, and the session events, which a
// host raises with the Raise* methods.
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ElementSet : List<Element> { }
    public class CategorySet : List<Category> { }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }

        public event EventHandler<IdlingEventArgs> Idling
        {
            add => Application.IdlingHandlers += value;
            remove => Application.IdlingHandlers -= value;
        }

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing
        {
            add => Application.DialogBoxShowingHandlers += value;
            remove => Application.DialogBoxShowingHandlers -= value;
        }
    }

    public class UIControlledApplication
    {
        private readonly List<string> _tabs = new List<string>();
        private readonly Dictionary<string, List<RibbonPanel>> _panels = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(Application application)
        {
            ControlledApplication = new ControlledApplication(application);
            Session = new UIApplication(application);
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>Stand-in: the session's UIApplication, the sender of the events a host raises.</summary>
        public UIApplication Session { get; }

        /// <summary>Stand-in: the ribbon tabs created, in order.</summary>
        public IReadOnlyList<string> RibbonTabs => _tabs;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add => Session.Idling += value;
            remove => Session.Idling -= value;
        }

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing
        {
            add => Session.DialogBoxShowing += value;
            remove => Session.DialogBoxShowing -= value;
        }

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.Contains(tabName))
                throw new Exceptions.ArgumentException("Вкладка уже существует: " + tabName);
            _tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_panels.TryGetValue(tabName, out var panels))
                throw new Exceptions.ArgumentException("Нет вкладки: " + tabName);
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _panels.TryGetValue(tabName, out var panels) ? panels.ToList() : throw new Exceptions.ArgumentException("Нет вкладки: " + tabName);

        /// <summary>Stand-in: raises Idling as Revit does when it waits for the user.</summary>
        public void RaiseIdling() => Session.Application.IdlingHandlers?.Invoke(Session, new IdlingEventArgs());
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData data)
        {
            var item = data is PushButtonData push ? new PushButton(push) : new RibbonItem(data.Name);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name)
        {
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
            Image = data.Image;
            LargeImage = data.LargeImage;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Yes, No, Close }

    public class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        public int OverriddenResult { get; private set; }
        public bool OverrideResult(int resultCode) { OverriddenResult = resultCode; return true; }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
}
