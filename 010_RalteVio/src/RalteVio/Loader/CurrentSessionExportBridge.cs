using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RalteVio.Loader;

/// <summary>
/// Runs the export job named by ZALLAVEL_MODEL_EXPORT_JOB in this session when Revit did not load
/// the export processor through its own manifest (missing or repaired only for the next start):
/// the processor is taken from ExternalTools\ModelExportProcessor\&lt;year&gt; beside the loader.
/// </summary>
internal static class CurrentSessionExportBridge
{
    private static string? _jobPath;
    private static string? _revitVersion;

    public static void Start(UIControlledApplication application)
    {
        var jobPath = Environment.GetEnvironmentVariable("ZALLAVEL_MODEL_EXPORT_JOB");
        if (string.IsNullOrWhiteSpace(jobPath) || !File.Exists(jobPath))
            return;
        _jobPath = jobPath;
        _revitVersion = application.ControlledApplication.VersionNumber;
        application.Idling -= OnIdling;
        application.Idling += OnIdling;
    }

    public static void Stop(UIControlledApplication application)
    {
        application.Idling -= OnIdling;
        _jobPath = null;
    }

    private static void OnIdling(object? sender, IdlingEventArgs args)
    {
        if (sender is not UIApplication uiApplication)
            return;
        // The job runs once: the path is cleared and the handler detached first.
        var jobPath = _jobPath;
        _jobPath = null;
        uiApplication.Idling -= OnIdling;
        try
        {
            // A processor that Revit loaded from its manifest runs the job itself.
            if (jobPath is null || AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "ObsaNia"))
                return;
            var processor = Path.Combine(PluginContext.Directory ?? "", "ExternalTools", "ModelExportProcessor", _revitVersion ?? "", "ObsaNia.dll");
            if (!File.Exists(processor))
                return;
            Assembly.LoadFrom(processor)
                .GetType("ObsaNia.ExportProcessorApplication", true)!
                .GetMethod("ProcessJobInCurrentSession")!
                .Invoke(null, new object[] { uiApplication, jobPath });
        }
        catch { }
    }
}
