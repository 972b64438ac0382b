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

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>
        /// The active view changes at once here. In Revit the change is only requested and happens
        /// after the calling command returns.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;

        /// <summary>Stand-in: no window to zoom.</summary>
        public void ShowElements(ICollection<ElementId> elementIds) { }
    }

    public enum ContextualHelpType { Url, ChmFile, ContextId }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }

        /// <summary>Stand-in: the document the host has open, if any.</summary>
        public UIDocument ActiveUIDocument { get; set; }

        /// <summary>
        /// Always zero here, where Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        /// <summary>Stand-in: the commands posted, in order; the host runs them.</summary>
        public List<RevitCommandId> PostedCommands { get; } = new List<RevitCommandId>();

        public AddInCommandBinding CreateAddInCommandBinding(RevitCommandId commandId)
        {
            if (Application.Bindings.ContainsKey(commandId))
                throw new Exceptions.ArgumentException("Команда уже привязана: " + commandId.Name);
            return Application.Bindings[commandId] = new AddInCommandBinding(commandId);
        }

        public void RemoveAddInCommandBinding(RevitCommandId commandId)
        {
            Application.Bindings.Remove(commandId);
            RevitCommandId.SetBound(commandId, false);
        }

        /// <summary>Stand-in: the binding of a command, for the host that runs it.</summary>
        public AddInCommandBinding GetAddInCommandBinding(RevitCommandId commandId) =>
            Application.Bindings.TryGetValue(commandId, out var binding) ? binding : null;

        /// <summary>
        /// Any non-null id is accepted here. Revit also checks that the command can be posted.
        /// </summary>
        public bool CanPostCommand(RevitCommandId commandId) => commandId != null;
        public void PostCommand(RevitCommandId commandId) => PostedCommands.Add(commandId);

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
            // Any data other than PushButtonData gives a plain RibbonItem here. Revit returns the
            // matching item type, such as a pulldown button for pulldown data.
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
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp help) => ContextualHelp = help;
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

    public enum TaskDialogResult { None, Ok, Cancel, Yes, No, Close, CommandLink1, CommandLink2, CommandLink3, CommandLink4 }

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
    using Autodesk.Revit.DB;

    public class BeforeExecutedEventArgs : EventArgs
    {
        public BeforeExecutedEventArgs(Document activeDocument, RevitCommandId commandId) { ActiveDocument = activeDocument; CommandId = commandId; }
        public Document ActiveDocument { get; }
        public RevitCommandId CommandId { get; }
        public bool Cancel { get; set; }
    }

    public partial class IdlingEventArgs : EventArgs { }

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

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Events;

    /// <summary>Stand-in: the commands the suite names.</summary>
    public enum PostableCommand { Delete, Undo, HideElements }

    public class RevitCommandId
    {
        private static readonly HashSet<string> Bound = new HashSet<string>();

        private RevitCommandId(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// True for every command here, while in Revit some commands cannot have a binding.
        /// </summary>
        public bool CanHaveBinding => true;
        public bool HasBinding { get { lock (Bound) return Bound.Contains(Name); } }
        /// <summary>
        /// Any non-empty name gives an id here. Revit returns null for a name that matches no
        /// command.
        /// </summary>
        public static RevitCommandId LookupCommandId(string name) => string.IsNullOrEmpty(name) ? null : new RevitCommandId(name);
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId("ID_" + command.ToString().ToUpperInvariant());
        internal static void SetBound(RevitCommandId id, bool bound) { lock (Bound) { if (bound) Bound.Add(id.Name); else Bound.Remove(id.Name); } }
        public override bool Equals(object obj) => obj is RevitCommandId other && other.Name == Name;
        public override int GetHashCode() => Name.GetHashCode();
    }

    public class AddInCommandBinding
    {
        internal AddInCommandBinding(RevitCommandId commandId) { RevitCommandId = commandId; RevitCommandId.SetBound(commandId, true); }
        public RevitCommandId RevitCommandId { get; }
        public event EventHandler<BeforeExecutedEventArgs> BeforeExecuted;

        /// <summary>Stand-in: raised by the host before it runs the bound command.</summary>
        public void RaiseBeforeExecuted(BeforeExecutedEventArgs args) => BeforeExecuted?.Invoke(this, args);
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// Stand-in: the user's picks are answered in order from Picks, which the host or a test fills
    /// (an XYZ for a point, a Reference or a list of them for objects); with none left the pick is
    /// cancelled, as by Esc. Picked elements pass the filter as in Revit.
    /// </summary>
    public partial class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new List<ElementId>();

        internal Selection(Document document) { _document = document; }

        public Queue<object> Picks { get; } = new Queue<object>();

        /// <summary>
        /// As in Revit, the point lies on the active view's work plane: a plan has its level's, a section or
        /// elevation none until one is set, and then the pick is refused.
        /// </summary>
        public XYZ PickPoint(string statusPrompt)
        {
            var view = _document.ActiveView;
            if (view is ViewPlan && view.SketchPlane == null)
                return Next<XYZ>();
            var plane = view?.SketchPlane?.GetPlane()
                ?? throw new Exceptions.InvalidOperationException("На активном виде нет рабочей плоскости.");
            var point = Next<XYZ>();
            return point - plane.Normal * (point - plane.Origin).DotProduct(plane.Normal);
        }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string statusPrompt)
        {
            var next = Next<object>();
            var picked = (next as IEnumerable<Reference> ?? new[] { (Reference)next })
                .Where(r => filter == null || filter.AllowElement(_document.GetElement(r))).ToList();
            return picked.Count > 0 ? picked : throw new Exceptions.OperationCanceledException("Ничего не выбрано.");
        }

        private T Next<T>() where T : class =>
            Picks.Count > 0 ? (T)Picks.Dequeue() : throw new Exceptions.OperationCanceledException("Выбор отменён.");
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.ToList();
    }
}
