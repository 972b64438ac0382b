using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// Licence status, tariff and sign-in. Needs no document and no licence: it is where the licence
/// is obtained.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ActivationCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            RevitDialog.Show(new ActivationWindow(new ActivationService(), embedded: false), commandData.Application.MainWindowHandle);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show("ZALLAVEL.BIM — Активация", ex.Message);
            return Result.Failed;
        }
    }
}
