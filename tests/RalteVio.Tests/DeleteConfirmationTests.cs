/*
 * Runs DeleteConfirmationService the way Revit drives it and checks which settings and selections
 * make it ask before deleting. Start registers it, and the first Idling binds the Delete command.
 * Asks then saves the settings, selects elements, raises Idling again and fires BeforeExecuted on
 * that binding. Reaching for the confirmation window throws, and Asks counts that as asking;
 * otherwise the delete must go through uncancelled. Dispose stops the service before removing the
 * temporary folder.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// DeleteConfirmationService as Revit drives it: started with the add-in, bound to Delete on the
// first Idling, asked before each delete. The confirmation window is WPF and can't open here, so
// a delete that needs confirming is seen as the service reaching for that window.
public sealed class DeleteConfirmationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-delete-").FullName;

    /// <summary>
    /// The settings home is a roaming subfolder of the test's folder, so Dispose removes both.
    /// </summary>
    public DeleteConfirmationTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);

    public void Dispose()
    {
        // Stops the service so its Delete binding does not carry over into the next test.
        DeleteConfirmationService.Stop();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Delete_is_confirmed_only_when_the_settings_ask_for_it()
    {
        var ui = new UIControlledApplication(new Application("2025"));
        var document = ui.Session.Application.NewProjectDocument("");
        var group = document.Add(new Group());
        var walls = Enumerable.Range(0, 3).Select(_ => document.Add(new Wall()).Id).ToList();
        var link = document.Add(new RevitLinkInstance());
        var plan = document.Add(new View { ViewType = ViewType.FloorPlan });
        var sheet = document.Add(new ViewSheet());
        document.Add(new Viewport { SheetId = sheet.Id, ViewId = plan.Id });
        ui.Session.ActiveUIDocument = new UIDocument(document);
        DeleteConfirmationService.Start(ui);
        ui.RaiseIdling();
        // A non-null binding proves Start followed by one Idling attached the service to Delete.
        var delete = ui.Session.GetAddInCommandBinding(RevitCommandId.LookupPostableCommandId(PostableCommand.Delete));
        Assert.NotNull(delete);

        // Returns true when the service tried to open the confirmation window for this selection
        // under these settings.
        bool Asks(RevitUiSettings settings, params ElementId[] selection)
        {
            new RevitUiSettingsStore().Save(settings);
            ui.Session.ActiveUIDocument.Selection.SetElementIds(selection);
            ui.RaiseIdling();
            var args = new BeforeExecutedEventArgs(document, delete!.RevitCommandId);
            try
            {
                // Reaching the confirmation window throws one of the three caught types, which
                // Asks takes as the service asking.
                delete.RaiseBeforeExecuted(args);
            }
            catch (Exception ex) when (ex is MissingMethodException or TypeLoadException or FileNotFoundException)
            {
                // The stand-in WPF has no window to show.
                return true;
            }
            // No window was reached, so the delete must not have been cancelled either.
            Assert.False(args.Cancel);
            return false;
        }

        // Default settings ask about nothing, not even a group.
        Assert.False(Asks(new RevitUiSettings(), group.Id));
        Assert.True(Asks(new RevitUiSettings { ConfirmDeleteGroupsAndAssemblies = true }, group.Id));
        Assert.False(Asks(new RevitUiSettings { ConfirmDeleteGroupsAndAssemblies = true }, walls.ToArray()));
        // Three walls ask at threshold 3 and not at 4, so the count must reach the threshold.
        Assert.True(Asks(new RevitUiSettings { ConfirmDeleteManyElements = true, MassDeleteThreshold = 3 }, walls.ToArray()));
        Assert.False(Asks(new RevitUiSettings { ConfirmDeleteManyElements = true, MassDeleteThreshold = 4 }, walls.ToArray()));
        // The plan sits on a sheet through the viewport added above.
        Assert.True(Asks(new RevitUiSettings { ConfirmDeleteSheetedViews = true }, plan.Id));
        // Turning ProtectSheetedFloorPlans off stops the question for this sheeted floor plan, so
        // the line above shows that setting is on by default.
        Assert.False(Asks(new RevitUiSettings { ConfirmDeleteSheetedViews = true, ProtectSheetedFloorPlans = false }, plan.Id));
        // Links alone are never asked about.
        Assert.False(Asks(new RevitUiSettings { ConfirmDeleteManyElements = true, MassDeleteThreshold = 1 }, link.Id));
    }
}
