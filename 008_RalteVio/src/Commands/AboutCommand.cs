using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// Always available and not behind the licence check: the window shows the licence state itself.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class AboutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            RevitDialog.Show(new AboutWindow(), commandData.Application.MainWindowHandle);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show("ZALLAVEL.BIM - О программе", ex.Message);
            return Result.Failed;
        }
    }
}
