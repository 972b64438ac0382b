// Stand-in for the Revit API (Autodesk.Revit.ApplicationServices): the session that documents are
// opened in. No file formats: a document opened from a file keeps its path and holds the elements
// registered for that path (Models), none when nothing is.
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Application(string versionNumber) { VersionNumber = versionNumber; }

        public string VersionNumber { get; }

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;

        // The UI events live here so that UIControlledApplication and UIApplication share them, as
        // they share one session in Revit.
        internal EventHandler<IdlingEventArgs> IdlingHandlers;
        internal EventHandler<DialogBoxShowingEventArgs> DialogBoxShowingHandlers;
        internal readonly Dictionary<RevitCommandId, AddInCommandBinding> Bindings = new Dictionary<RevitCommandId, AddInCommandBinding>();


        /// <summary>Stand-in: an empty project; the template is not read.</summary>
        public Document NewProjectDocument(string templateFileName) => new Document(this, "");

        /// <summary>
        /// Stand-in: the elements each model file holds, by its full path, as the host or a test puts
        /// them there (made in any document, so that they have their ids) and as SaveAs leaves them.
        /// </summary>
        public static readonly ConcurrentDictionary<string, IList<Element>> Models = new ConcurrentDictionary<string, IList<Element>>();

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions options)
        {
            var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
            if (modelPath is ServerPath)
                throw new Exceptions.ArgumentException("Revit Server недоступен: " + path);
            if (!File.Exists(path))
                throw new FileNotFoundException(path, path);
            var document = new Document(this, path);
            if (Models.TryGetValue(Path.GetFullPath(path), out var elements))
                document.Hold(elements);
            return document;
        }
    }

    public class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }

        internal Application Application { get; }

        public string VersionNumber => Application.VersionNumber;

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing
        {
            add => Application.FailuresProcessing += value;
            remove => Application.FailuresProcessing -= value;
        }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => Application.DocumentChanged += value;
            remove => Application.DocumentChanged -= value;
        }

        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral
        {
            add => Application.DocumentSynchronizedWithCentral += value;
            remove => Application.DocumentSynchronizedWithCentral -= value;
        }
    }
}
