using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «Мульти подключение»: the pipes and ducts selected before the start are the mains; the equipment picked
/// next («Готово» ends the pick) has its free connectors joined to them. MultiConnectService opens its own
/// transaction group; the result is reported in a notice.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class MultiConnectCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — Мульти подключение";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication app = commandData.Application;
        UIDocument? uiDoc = app.ActiveUIDocument;
        Document? doc = uiDoc?.Document;
        if (uiDoc is null || doc is null)
        {
            return Result.Failed;
        }

        try
        {
            nint hwnd = app.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            List<MEPCurve> mains = uiDoc.Selection.GetElementIds().Select(doc.GetElement).OfType<MEPCurve>().ToList();
            if (mains.Count == 0)
            {
                TaskDialog.Show(Title, "Сначала выделите магистрали (трубы или воздуховоды), затем запустите команду и выберите оборудование.");
                return Result.Cancelled;
            }

            IList<Reference> picked = uiDoc.Selection.PickObjects(ObjectType.Element, new EquipmentSelectionFilter(),
                "Мульти подключение: выберите оборудование и нажмите «Готово»");
            List<FamilyInstance> equipment = picked.Select(doc.GetElement).OfType<FamilyInstance>().Distinct().ToList();

            MultiConnectResult result = MultiConnectService.Run(doc, mains, equipment);
            string report = "Подключено коннекторов: " + result.Connected;
            if (result.Failures.Count > 0)
                report += "\n\nНе подключено (" + result.Failures.Count + "):\n" + string.Join("\n", result.Failures);
            NoticeWindow.Show(hwnd, Title, report);
            // Revit undoes what a command did when it returns Cancelled: the connections stay only with Succeeded.
            return result.Connected > 0 ? Result.Succeeded : Result.Cancelled;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Esc during the pick ends the command quietly.
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show(Title, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>Only equipment that the service connects can be picked: that with two physical connectors or more.</summary>
    internal sealed class EquipmentSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem is FamilyInstance instance && MultiConnectService.PhysicalConnectorCount(instance) >= 2;

        public bool AllowReference(Reference reference, XYZ position) => true;
    }
}
