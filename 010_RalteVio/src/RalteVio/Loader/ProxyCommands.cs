/*
 * Lets Revit's ribbon buttons name fixed loader classes while the commands they run live in
 * RALTEVIO.dll. Each sealed subclass passes a class name to the base. On every click, Execute gets
 * the assembly from PluginContext, builds RalteVio.Commands.<name> and hands it Revit's arguments,
 * so a replaced RALTEVIO.dll takes effect on the next click. Any exception, from loading, creating
 * or running the command, ends in a dialog and Result.Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalteVio.Loader;

/// <summary>
/// A ribbon button of the loader: runs RalteVio.Commands.&lt;name&gt; from RALTEVIO.dll, loaded
/// through PluginContext. The wrapped command opens its own transactions.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public abstract class PluginProxyCommand : IExternalCommand
{
    private readonly string _commandName;

    protected PluginProxyCommand(string commandName) { _commandName = commandName; }

    /// <summary>
    /// This is public because it is also called through reflection, without Execute, to see which
    /// plugin class a button resolves to. Each call makes a new instance.
    /// </summary>
    public IExternalCommand CreateCommand()
    {
        // Because throwOnError is true, a missing class throws here and never yields null. A class
        // without a public parameterless constructor, or one that is not an IExternalCommand,
        // fails on the next line instead.
        var type = PluginContext.GetPluginAssembly().GetType("RalteVio.Commands." + _commandName, true)!;
        return (IExternalCommand)Activator.CreateInstance(type)!;
    }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // message is passed by ref, so text the wrapped command sets reaches Revit.
            return CreateCommand().Execute(commandData, ref message, elements);
        }
        catch (Exception ex)
        {
            message = ex.Message;
            // ex.ToString() adds the exception type and stack trace to the short message returned
            // to Revit.
            TaskDialog.Show("ZALLAVEL.BIM", "Ошибка загрузки команды.\n\n" + ex);
            return Result.Failed;
        }
    }
}

/// <summary>
/// Each string must match a public class in RalteVio.Commands. A misspelling surfaces only when the
/// button is clicked.
/// </summary>
public sealed class AboutProxyCommand : PluginProxyCommand { public AboutProxyCommand() : base("AboutCommand") { } }
public sealed class ActivationProxyCommand : PluginProxyCommand { public ActivationProxyCommand() : base("ActivationCommand") { } }
public sealed class SpotElevationsProxyCommand : PluginProxyCommand { public SpotElevationsProxyCommand() : base("PlaceLevelSpotElevationsCommand") { } }
public sealed class TwoPointDimensionProxyCommand : PluginProxyCommand { public TwoPointDimensionProxyCommand() : base("TwoPointDimensionCommand") { } }
public sealed class MultiConnectProxyCommand : PluginProxyCommand { public MultiConnectProxyCommand() : base("MultiConnectCommand") { } }
public sealed class OpeningsProxyCommand : PluginProxyCommand { public OpeningsProxyCommand() : base("OpeningsCommand") { } }
public sealed class HeatLossProxyCommand : PluginProxyCommand { public HeatLossProxyCommand() : base("HeatLossCommand") { } }
public sealed class AlignViewsProxyCommand : PluginProxyCommand { public AlignViewsProxyCommand() : base("AlignViewsCommand") { } }
public sealed class SheetRenumberProxyCommand : PluginProxyCommand { public SheetRenumberProxyCommand() : base("SheetRenumberCommand") { } }
public sealed class LinkVisibilityProxyCommand : PluginProxyCommand { public LinkVisibilityProxyCommand() : base("LinkVisibilityCommand") { } }
public sealed class DuplicateElementsProxyCommand : PluginProxyCommand { public DuplicateElementsProxyCommand() : base("DuplicateElementsCommand") { } }
public sealed class ArKjVisualAnalysisProxyCommand : PluginProxyCommand { public ArKjVisualAnalysisProxyCommand() : base("ArKjVisualAnalysisCommand") { } }
public sealed class PdfDwgExportProxyCommand : PluginProxyCommand { public PdfDwgExportProxyCommand() : base("PdfDwgExportCommand") { } }
public sealed class RsManagerProxyCommand : PluginProxyCommand { public RsManagerProxyCommand() : base("RsManagerCommand") { } }
public sealed class WorksetReleaserProxyCommand : PluginProxyCommand { public WorksetReleaserProxyCommand() : base("WorksetReleaserCommand") { } }
public sealed class CreateTaskProxyCommand : PluginProxyCommand { public CreateTaskProxyCommand() : base("CreateTaskCommand") { } }
public sealed class TaskStatusProxyCommand : PluginProxyCommand { public TaskStatusProxyCommand() : base("TaskStatusCommand") { } }
public sealed class RevitSettingsProxyCommand : PluginProxyCommand { public RevitSettingsProxyCommand() : base("RevitSettingsCommand") { } }

/// <summary>
/// Returns true for any selection, so a button using this class stays enabled even with no document
/// open.
/// </summary>
public sealed class AlwaysAvailableCommand : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {
        return true;
    }
}
