/*
 * Sets up a Revit external application that builds one ribbon tab and adds a push button for each
 * row of a static command table. Every button runs a proxy command type from this loader assembly.
 * At startup it records the plugin directory, hooks assembly resolution and starts an export
 * bridge. It then creates panels and buttons in table order and refreshes the About button's
 * tooltip and icon in the background, reading license and update status by reflection from the
 * plugin assembly. Icons come from PNG files when they exist; otherwise they are drawn as frozen
 * WPF vector images, with an orange badge when an update is available. A delete-confirmation
 * service found by reflection is started at startup, restarted on each plugin-assembly reload and
 * stopped at shutdown, and a background updater process is launched if none is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Zallavel.Install;

namespace RalteVio.Loader;
/// <summary>
/// Revit creates this type through IExternalApplication and calls OnStartup when the add-in loads
/// and OnShutdown when Revit closes. All state the class keeps is static.
/// </summary>
public class LoaderApplication : IExternalApplication
{
    /// <summary>
    /// The same name is used to create the tab and to find or create each panel in
    /// GetOrCreatePanel, so both must stay identical.
    /// </summary>
    private const string TabName = "ZALLAVEL.BIM";

    /// <summary>
    /// Table order sets panel order, because a panel is created the first time its name appears. It
    /// also sets button order within each panel. Button names must be unique. OnStartup and
    /// AddButton match the literal names "EvnetecAbout" and others, so renaming a row means
    /// updating those checks as well.
    /// </summary>
    private static readonly CommandDescriptor[] Commands =
    {
        new("Управление", "EvnetecAbout", "О программе", typeof(AboutProxyCommand),
            "Сведения о плагине, информация об обновлениях. Проверка новых версий и просмотр изменений последней версии, переход на сайт и ознакомление с обновлениями.", IconKind.About),
        new("Управление", "EvnetecActivation", "Лицензия", typeof(ActivationProxyCommand),
            "Статус лицензии, тариф и управление подпиской.", IconKind.Activation),
        new("Генерация", "EvnetecSpotElevations", "Высотные\nотметки", typeof(SpotElevationsProxyCommand),
            "Пакетная расстановка высотных отметок выбранных уровней на разрезе, фасаде или заблокированном 3D-виде.", IconKind.SpotElevations),
        new("Генерация", "EvnetecTwoPointDimension", "Размеры по\nдвум точкам", typeof(TwoPointDimensionProxyCommand),
            "Создаёт размерную цепочку по двум точкам для выбранных категорий с привязкой по оси или по поверхности.", IconKind.Dimensions),
        new("Генерация", "EvnetecMultiConnect", "Мульти\nподключение", typeof(MultiConnectProxyCommand),
            "Подключает свободные коннекторы оборудования к выделенным трубам и воздуховодам. Перед запуском выделите магистрали, затем выберите оборудование и нажмите «Готово».", IconKind.MultiConnect),
        new("Генерация", "EvnetecOpenings", "Отверстия", typeof(OpeningsProxyCommand),
            "Внедрение заданий на отверстия из связанного файла и маркировка отверстий на планах, разрезах и фасадах.", IconKind.Openings),
        new("Расчёты", "EvnetecHeatLoss", "Теплопотери", typeof(HeatLossProxyCommand),
            "Расчет теплопотерь по связанному файлу АР, вывод отчета в Excel формате.", IconKind.HeatLoss),
        new("Оформление", "EvnetecAlignViews", "Выравнивание\nвидов", typeof(AlignViewsProxyCommand),
            "Выравнивает видовые экраны по осям и основной надписи. Заголовки совмещаются по центру текста относительно основной надписи.", IconKind.AlignViews),
        new("Оформление", "EvnetecSheetRenumber", "Нумерация\nлистов", typeof(SheetRenumberProxyCommand),
            "Группирует листы по диспетчеру проекта, показывает предварительные номера и выполняет безопасную пакетную перенумерацию.", IconKind.SheetRenumber),
        new("Оформление", "EvnetecLinkVisibility", "Видимость\nсвязей", typeof(LinkVisibilityProxyCommand),
            "Скрывает или показывает выбранные категории в связанных файлах на планах, разрезах, фасадах и 3D-видах, не меняя категории основной модели.", IconKind.LinkVisibility),
        new("Проверка", "EvnetecDuplicates", "Дубликаты", typeof(DuplicateElementsProxyCommand),
            "Находит элементы с идентичной геометрией на активном виде. Позволяет выбрать, изолировать или удалить более поздние дубли.", IconKind.Duplicates),
        new("Проверка", "EvnetecArKjVisual", "Визуальный\nанализ", typeof(ArKjVisualAnalysisProxyCommand),
            "Визуальный анализ соответствия моделей АР и КЖ: проверочные 3D-виды по этажам, стены и плиты.", IconKind.ArKjVisual),
        new("Выгрузка", "EvnetecPdfDwgExport", "PDF / DWG", typeof(PdfDwgExportProxyCommand),
            "Пакетный экспорт листов, видов и спецификаций в PDF и DWG.", IconKind.PdfDwg),
        new("Выгрузка", "EvnetecRsManager", "RVT / NWC", typeof(RsManagerProxyCommand),
            "Открывает RS Manager для пакетной выгрузки моделей RVT и NWC.", IconKind.RvtNwc),
        new("Совместная работа", "EvnetecWorksetReleaser", "Освобождение\nРН", typeof(WorksetReleaserProxyCommand),
            "Освобождает рабочие наборы моделей Revit Server, а также локальных и сетевых директорий, через отдельный безопасный процесс.", IconKind.Worksets),
        new("Совместная работа", "EvnetecCreateTask", "Создать\nзадачу", typeof(CreateTaskProxyCommand),
            "Создаёт задачу с контекстом модели, выбранными элементами и снимками.", IconKind.Tasks),
        new("Совместная работа", "EvnetecTaskStatus", "Статус\nзадачи", typeof(TaskStatusProxyCommand),
            "Статус заявок, принявший BIM-координатор и комментарии по заявке.", IconKind.TaskStatus),
        new("Совместная работа", "EvnetecRevitSettings", "Настройки\nRevit", typeof(RevitSettingsProxyCommand),
            "Защита от случайного удаления групп, сборок и видов на листах. Автоосвобождение рабочих наборов после синхронизации.", IconKind.RevitSettings)
    };

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            // Set first because assembly resolution, icon loading and the updater payload path all
            // read PluginContext.Directory.
            PluginContext.Directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            // A process environment variable is inherited by child processes started later from
            // Revit, such as the updater, so they can find the plugin folder.
            Environment.SetEnvironmentVariable("RALTEVIO_PLUGIN_DIR", PluginContext.Directory);
            // Subscribed before any plugin type is touched, so dependencies the runtime cannot
            // find are routed through PluginContext.ResolveAssembly.
            AppDomain.CurrentDomain.AssemblyResolve += PluginContext.ResolveAssembly;
            // Receives the plugin directory and the running Revit version number string, and runs
            // before the export bridge starts.
            ExportProcessorAddinRepair.TryRepair(PluginContext.Directory, application.ControlledApplication.VersionNumber);
            CurrentSessionExportBridge.Start(application);

            // CreateRibbonTab throws when a tab with this name already exists, for example when
            // another add-in created it. The exception is swallowed and the existing tab is
            // reused.
            try { application.CreateRibbonTab(TabName); }
            catch { }
            // Every button names the loader assembly as its code location, so Revit creates the
            // proxy types from here and not from the plugin assembly.
            var loaderPath = Assembly.GetExecutingAssembly().Location;
            PushButton? aboutButton = null;

            foreach (var command in Commands)
            {
                var panel = GetOrCreatePanel(application, command.PanelName);
                var button = AddButton(panel, loaderPath, command.Name, command.Text, command.ProxyType, command.Tooltip, command.Icon);
                // Only the About row's button is kept, so its tooltip and icon can be rewritten
                // once the background status check finishes.
                if (string.Equals(command.Name, "EvnetecAbout", StringComparison.OrdinalIgnoreCase))
                    aboutButton = button;
            }
            // Runs after all buttons exist. If the table has no About row, aboutButton stays null
            // and the refresh returns at once.
            StartAboutStatusRefresh(aboutButton);
            // Stored before the service starts, so OnPluginAssemblyReloaded can restart the
            // service with the same application object.
            _uiControlledForServices = application;
            // Removing the handler before adding it keeps one subscription even if OnStartup runs
            // twice in the same AppDomain.
            PluginContext.AssemblyReloaded -= OnPluginAssemblyReloaded;
            PluginContext.AssemblyReloaded += OnPluginAssemblyReloaded;
            TryStartDeleteConfirmation(application);
            TryEnsureUpdaterRunning();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("RALTEVIO", "Ошибка загрузчика:\n" + ex);
            return Result.Failed;
        }
    }

    /// <summary>
    /// The reload handler is detached first, so a reload during shutdown cannot restart the service
    /// after it has been stopped.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        PluginContext.AssemblyReloaded -= OnPluginAssemblyReloaded;
        TryStopDeleteConfirmation();
        _uiControlledForServices = null;

        CurrentSessionExportBridge.Stop(application);
        return Result.Succeeded;
    }

    /// <summary>
    /// Non-null only between startup and shutdown; the reload handler checks it before restarting
    /// the service.
    /// </summary>
    private static UIControlledApplication? _uiControlledForServices;
    /// <summary>
    /// Holds the service type whose static Stop is called. It is set only after Start returns
    /// without throwing and is cleared whenever a stop is attempted.
    /// </summary>
    private static Type? _deleteConfirmationType;

    /// <summary>
    /// After a reload, the stored type may come from the old assembly. The handler stops it, then
    /// starts the service again from whatever GetPluginAssembly now returns.
    /// </summary>
    private static void OnPluginAssemblyReloaded()
    {
        TryStopDeleteConfirmation();
        if (_uiControlledForServices is not null)
            TryStartDeleteConfirmation(_uiControlledForServices);
    }

    /// <summary>
    /// The class name passed to Revit is the proxy's full type name, and the assembly path is the
    /// loader's. The tooltip may be null.
    /// </summary>
    private static PushButton AddButton(RibbonPanel panel, string loaderPath, string name, string text, Type proxyType, string? tooltip, IconKind icon)
    {
        var data = new PushButtonData(name, text, loaderPath, proxyType.FullName!) { ToolTip = tooltip };
        // These seven buttons get AlwaysAvailableCommand as their availability class, so Revit
        // asks that type whether to enable them. All other buttons keep Revit's default
        // availability rules.
        if (name == "EvnetecAbout" || name == "EvnetecActivation" || name == "EvnetecWorksetReleaser" || name == "EvnetecRsManager" || name == "EvnetecRevitSettings" || name == "EvnetecCreateTask" || name == "EvnetecTaskStatus")
            data.AvailabilityClassName = typeof(AlwaysAvailableCommand).FullName;
        // The small image is 16 px and the large one 32 px. Neither gets a badge here; the About
        // icon is redrawn later by ApplyAboutStatus.
        data.Image = CreateIcon(icon, false, 16);
        data.LargeImage = CreateIcon(icon, false, 32);
        // AddItem returns a RibbonItem; the as cast yields null if the item is not a PushButton.
        return panel.AddItem(data) as PushButton;
    }

    /// <summary>
    /// Shows placeholder texts at once, gathers license and update status on a thread-pool task,
    /// then posts the result back to the thread that called this method.
    /// </summary>
    private static void StartAboutStatusRefresh(PushButton? button)
    {
        if (button is null) return;
        // Captured on the thread running OnStartup, because ribbon items have to be changed on
        // that thread and the continuation below runs elsewhere.
        var uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // If Directory is null, this becomes the relative path "RALTEVIO.dll".
        var pluginPath = Path.Combine(PluginContext.Directory ?? "", "RALTEVIO.dll");
        // Read synchronously before the task starts, so the placeholder and the final tooltip show
        // the same version.
        var fallbackVersion = ReadPluginVersion(pluginPath);

        // Placeholder texts say license and updates are being checked. updateAvailable is false,
        // so no badge is shown yet.
        ApplyAboutStatus(button, fallbackVersion, "Лицензия: проверяется", "Обновления: проверяются", false);
        // The task is fire-and-forget: loading the plugin assembly, reflection and the update
        // check run off the startup thread and do not delay ribbon creation.
        _ = Task.Run(async () =>
        {
            var plugin = PluginContext.GetPluginAssembly();
            var license = ReadLicenseStatus(plugin);
            var update = await ReadUpdateStatus(plugin);
            return new AboutRibbonState
            {
                Version = fallbackVersion,
                License = license,
                Update = update.Text,
                UpdateAvailable = update.Available
            };
        }).ContinueWith(task =>
        {
            // A faulted or canceled task, for example when GetPluginAssembly throws, leaves the
            // placeholder texts on the button. The two readers catch their own exceptions.
            if (task.Status != TaskStatus.RanToCompletion) return;
            var state = task.Result;
            // BeginInvoke only queues the update on the UI dispatcher, so the thread-pool
            // continuation never waits for the UI.
            uiDispatcher.BeginInvoke(new Action(() =>
                ApplyAboutStatus(button, state.Version, state.License, state.Update, state.UpdateAvailable)));
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Plain carrier for the four values passed from the background task to the UI dispatcher.
    /// </summary>
    private sealed class AboutRibbonState
    {
        public string Version { get; set; }
        public string License { get; set; }
        public string Update { get; set; }
        public bool UpdateAvailable { get; set; }
    }

    /// <summary>
    /// Returns the file's ProductVersion. A fixed fallback string is used when that value is empty
    /// or whitespace, or when reading throws, for example because the file is missing.
    /// </summary>
    private static string ReadPluginVersion(string path)
    {
        try
        {
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion;
            return string.IsNullOrWhiteSpace(version) ? "1.0.20" : version;
        }
        catch { return "1.0.20"; }
    }

    /// <summary>
    /// Calls IsActivated and ActiveUntil on a new ActivationService instance by reflection. Any
    /// failure, such as a missing type or method, a null result or a wrong type, falls through to
    /// the "status unavailable" text.
    /// </summary>
    private static string ReadLicenseStatus(Assembly plugin)
    {
        try
        {
            // With throwOnError set to true, a missing type throws right away and goes to the
            // catch, instead of failing later on a null reference.
            var serviceType = plugin.GetType("RalteVio.Services.ActivationService", throwOnError: true)!;
            var service = Activator.CreateInstance(serviceType);
            // The unboxing cast to bool throws on a null or non-bool result; that case also ends
            // in the catch.
            if (!(bool)serviceType.GetMethod("IsActivated")!.Invoke(service, null)!)
                return "Лицензия: не активна";

            var until = (DateTime?)serviceType.GetMethod("ActiveUntil")!.Invoke(service, null);
            // A null expiry gives the bare "active" text. Otherwise the date is appended as
            // day.month.four-digit year.
            return "Лицензия: активна" + (until is null ? "" : " до " + until.Value.ToString("dd.MM.yyyy"));
        }
        catch { return "Лицензия: статус недоступен"; }
    }

    /// <summary>
    /// Creates UpdateService by reflection, awaits its CheckAsync and reads IsNewer and Version
    /// from the result. A null result counts as up to date, and any exception gives the "check
    /// unavailable" text.
    /// </summary>
    private static async Task<AboutUpdateState> ReadUpdateStatus(Assembly plugin)
    {
        try
        {
            var updateType = plugin.GetType("RalteVio.Services.UpdateService", throwOnError: true)!;
            // nonPublic: true lets Activator use a non-public parameterless constructor as well as
            // a public one.
            var update = Activator.CreateInstance(updateType, nonPublic: true)!;
            // CheckAsync is looked up with any visibility, and its return value is treated as a
            // plain Task because its result type is not known here.
            var checkTask = (Task)updateType.GetMethod("CheckAsync", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!.Invoke(update, null)!;
            // ConfigureAwait(false) keeps the rest of the method on the thread pool, which suits
            // code running inside Task.Run.
            await checkTask.ConfigureAwait(false);
            // The Result property of the concrete Task<T> is read by reflection. The task has
            // already finished, so reading it does not block.
            var info = checkTask.GetType().GetProperty("Result")!.GetValue(checkTask);
            if (info is null) return new AboutUpdateState { Text = "Установлена последняя версия" };

            var infoType = info.GetType();
            // The version text is shown only when IsNewer is true; otherwise the same text is used
            // as for a null result.
            var available = (bool)infoType.GetProperty("IsNewer")!.GetValue(info)!;
            var version = (string)infoType.GetProperty("Version")!.GetValue(info)!;
            return new AboutUpdateState
            {
                Available = available,
                Text = available ? "Доступно обновление: " + version : "Установлена последняя версия"
            };
        }
        catch { return new AboutUpdateState { Text = "Обновления: проверка недоступна" }; }
    }

    /// <summary>
    /// Available defaults to false, so the null-result and error paths never add a badge.
    /// </summary>
    private sealed class AboutUpdateState
    {
        public string Text { get; set; }
        public bool Available { get; set; }
    }

    /// <summary>
    /// Rewrites the tooltip as four lines (product and version, supported Revit range, license,
    /// update), clears the long description, and rebuilds both images with or without the update
    /// badge.
    /// </summary>
    private static void ApplyAboutStatus(PushButton button, string version, string license, string update, bool updateAvailable)
    {
        button.ToolTip = $"ZALLAVEL.BIM {version}\nRevit 2021–2026\n{license}\n{update}";
        button.LongDescription = "";
        button.Image = CreateIcon(IconKind.About, updateAvailable, 16);
        button.LargeImage = CreateIcon(IconKind.About, updateAvailable, 32);
    }

    /// <summary>
    /// Enum names are also the PNG file names under RibbonIcons, except Tasks, which IconFileStem
    /// maps to a different stem.
    /// </summary>
    private enum IconKind
    {
        About,
        Activation,
        HeatLoss,
        SpotElevations,
        Openings,
        MultiConnect,
        AlignViews,
        Dimensions,
        Duplicates,
        SheetRenumber,
        LinkVisibility,
        PdfDwg,
        Worksets,
        RvtNwc,
        Tasks,
        TaskStatus,
        RevitSettings,
        ArKjVisual
    }

    /// <summary>
    /// Shortcut for a 32-px icon without a badge.
    /// </summary>
    private static System.Windows.Media.ImageSource CreateIcon(IconKind kind) => CreateIcon(kind, false, 32);

    /// <summary>
    /// Shortcut for a 32-px icon with the badge chosen by the caller.
    /// </summary>
    private static System.Windows.Media.ImageSource CreateIcon(IconKind kind, bool updateAvailable) =>
        CreateIcon(kind, updateAvailable, 32);

    /// <summary>
    /// A PNG from disk wins when it exists and gets the badge overlaid at the requested size.
    /// Otherwise the vector icon is drawn; it is always laid out in 32 units and ignores size.
    /// </summary>
    private static System.Windows.Media.ImageSource CreateIcon(IconKind kind, bool updateAvailable, int size)
    {
        var png = TryLoadPngIcon(kind, size);
        if (png is not null)
        {
            if (!updateAvailable)
                return png;
            // A size of zero or less is treated as 32 for the overlay.
            return OverlayUpdateBadge(png, size <= 0 ? 32 : size);
        }
        return CreateProceduralIcon(kind, updateAvailable);
    }

    /// <summary>
    /// Example: Tasks gives "TaskCreate", and Duplicates gives "Duplicates".
    /// </summary>
    private static string IconFileStem(IconKind kind) => kind == IconKind.Tasks ? "TaskCreate" : kind.ToString();

    /// <summary>
    /// For a size of 16 or less it tries "&lt;stem&gt;16.png" first; for larger sizes it tries
    /// "&lt;stem&gt;.png". If the first file is missing it falls back to "&lt;stem&gt;.png", and
    /// returns null when neither exists or loading throws. Example: About at 16 loads
    /// RibbonIcons/About16.png if present, else About.png.
    /// </summary>
    private static System.Windows.Media.ImageSource? TryLoadPngIcon(IconKind kind, int size)
    {
        try
        {
            // PluginContext.Directory is null if this runs before OnStartup sets it, so the
            // loader's own folder is used instead.
            var baseDir = PluginContext.Directory ??
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var stem = IconFileStem(kind);
            var small = size <= 16 ? stem + "16.png" : stem + ".png";
            var path = Path.Combine(baseDir, "RibbonIcons", small);
            if (!File.Exists(path))
            {
                path = Path.Combine(baseDir, "RibbonIcons", stem + ".png");
                if (!File.Exists(path)) return null;
            }

            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit and releases it. IgnoreImageCache makes
            // WPF read the file from disk again instead of reusing a cached image for the same
            // URI.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            image.UriSource = new Uri(path, UriKind.Absolute);
            // Only the width is set, so the decoder keeps the aspect ratio when scaling.
            if (size > 0) image.DecodePixelWidth = size;
            image.EndInit();
            // A frozen bitmap can no longer change and can be used from threads other than the one
            // that created it.
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    /// <summary>Метка «доступно обновление» в углу иконки.</summary>
    private static System.Windows.Media.ImageSource OverlayUpdateBadge(System.Windows.Media.ImageSource baseIcon, int size)
    {
        // The base icon fills a side×side square. The badge centre sits at 80 % of the width and
        // 20 % of the height. Example: at 16 the centre is (12.8, 3.2), the outer radius is
        // max(3.5, 2.72) = 3.5 and the inner radius is max(2.5, 2) = 2.5. At 32 they are (25.6,
        // 6.4), 5.44 and 4.
        var side = size > 0 ? size : 32;
        var group = new System.Windows.Media.DrawingGroup
        {
            Children = { new System.Windows.Media.ImageDrawing(baseIcon, new System.Windows.Rect(0, 0, side, side)) }
        };
        var border = FrozenBrush("#102018");
        var badge = FrozenBrush("#F39C12");
        const double cx = 0.80, cy = 0.20;
        var br = Math.Max(3.5, side * 0.17);
        var bi = Math.Max(2.5, side * 0.125);
        group.Children.Add(new System.Windows.Media.GeometryDrawing(
            border, null, new System.Windows.Media.EllipseGeometry(
                new System.Windows.Point(side * cx, side * cy), br, br)));
        group.Children.Add(new System.Windows.Media.GeometryDrawing(
            badge, null, new System.Windows.Media.EllipseGeometry(
                new System.Windows.Point(side * cx, side * cy), bi, bi)));
        // A rounded clip with corner radius 0.18×side (5.76 at 32) trims any part of the badge
        // outside the icon's rounded square.
        group.ClipGeometry = new System.Windows.Media.RectangleGeometry(
            new System.Windows.Rect(0, 0, side, side), 0.18 * side, 0.18 * side);
        group.Freeze();
        var result = new System.Windows.Media.DrawingImage(group);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Draws a 32×32 dark rounded square, adds shapes in lime and off-white for the given kind,
    /// optionally adds the badge, then clips and freezes the result. Every declared IconKind has
    /// its own case; the default branch is reached only for a value outside the enum.
    /// </summary>
    private static System.Windows.Media.ImageSource CreateProceduralIcon(IconKind kind, bool updateAvailable)
    {
        var lime = FrozenBrush("#BDF553");
        var dark = FrozenBrush("#102018");
        var white = FrozenBrush("#EAF0EE");

        var group = new System.Windows.Media.DrawingGroup();

        group.Children.Add(new System.Windows.Media.GeometryDrawing(dark, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 32, 32), 6, 6)));

        // Lime strokes are 2 units wide and white ones 1.6, with round caps from FrozenPen.
        var limePen = FrozenPen(lime, 2);
        var whitePen = FrozenPen(white, 1.6);

        switch (kind)
        {
            case IconKind.About:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 10, 10)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(white, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 11), 1.5, 1.5)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M16,15 L16,23")));
                break;
            case IconKind.Activation:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(11, 13), 5, 5)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M15,16 L26,27 M21,22 L24,19")));
                break;
            case IconKind.HeatLoss:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M16,5 C21,11 23,15 22,20 C21,25 18,27 15,27 C10,27 7,23 9,18 C10,15 13,12 14,9")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M15,18 C18,21 18,24 15,25 C12,24 12,21 15,18")));
                break;
            case IconKind.SpotElevations:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M16,5 L16,27 M10,8 L22,8 M10,24 L22,24")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, System.Windows.Media.Geometry.Parse("M16,5 L13,10 L19,10 Z M16,27 L13,22 L19,22 Z")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 2.2, 2.2)));
                break;
            case IconKind.Openings:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(white, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(5, 8, 22, 16), 1.5, 1.5)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(5, 8, 22, 16), 1.5, 1.5)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(11, 12, 10, 8), 0.5, 0.5)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M24,14 L29,11 M29,11 L29,17")));
                break;
            case IconKind.MultiConnect:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(white, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(4, 8, 10, 16), 1.5, 1.5)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(4, 8, 10, 16), 1.5, 1.5)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(white, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(22, 4, 5, 24), 1.2, 1.2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(22, 4, 5, 24), 1.2, 1.2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M14,12 L22,12 M14,16 L22,16 M14,21 L22,21")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(14, 12), 1.6, 1.6)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(14, 16), 1.6, 1.6)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(14, 21), 1.6, 1.6)));
                break;
            case IconKind.AlignViews:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M7,8 L25,8 M7,24 L25,24")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M11,8 L11,24 M21,8 L21,24")));
                break;
            case IconKind.Tasks:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(7, 7, 18, 20), 2, 2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M10,18 L13,21 L19,14 M19,22 L23,22")));
                break;
            case IconKind.TaskStatus:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(7, 7, 18, 20), 2, 2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M11,13 L21,13 M11,18 L18,18 M11,23 L16,23")));
                break;
            case IconKind.RevitSettings:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 6, 6)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M16,6 L16,10 M16,22 L16,26 M6,16 L10,16 M22,16 L26,16")));
                break;
            case IconKind.ArKjVisual:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(6, 8, 9, 16), 1, 1)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(17, 8, 9, 16), 1, 1)));
                break;
            case IconKind.Dimensions:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M7,7 L7,25 M25,7 L25,25")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M8,16 L24,16 M8,16 L12,12 M8,16 L12,20 M24,16 L20,12 M24,16 L20,20")));
                break;
            case IconKind.Duplicates:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(7, 7, 13, 13), 2, 2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(12, 12, 13, 13), 2, 2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(22.5, 22.5), 2, 2)));
                break;
            case IconKind.SheetRenumber:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M7,5 L20,5 L25,10 L25,27 L7,27 Z M20,5 L20,11 L25,11")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M10,16 L13,14 L13,23 M17,16 C17,14 22,14 22,17 C22,19 17,21 17,23 L23,23")));
                break;
            case IconKind.LinkVisibility:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, FrozenPen(dark, 1.8), System.Windows.Media.Geometry.Parse("M5,12 C8,6 14,6 17,12 C14,18 8,18 5,12 Z")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(dark, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(11, 12), 2.4, 2.4)));
                // The link shape is two crossing rounded rectangles in their own group, rotated
                // 40° around (21, 21) as one unit.
                var linkChain = new System.Windows.Media.DrawingGroup
                {
                    Transform = new System.Windows.Media.RotateTransform(40, 21, 21)
                };
                linkChain.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(14, 17.5, 14, 7), 3.5, 3.5)));
                linkChain.Children.Add(new System.Windows.Media.GeometryDrawing(null, FrozenPen(dark, 1.6), new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(14, 17.5, 14, 7), 3.5, 3.5)));
                linkChain.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(17.5, 14, 7, 14), 3.5, 3.5)));
                linkChain.Children.Add(new System.Windows.Media.GeometryDrawing(null, FrozenPen(dark, 1.6), new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(17.5, 14, 7, 14), 3.5, 3.5)));
                group.Children.Add(linkChain);
                break;
            case IconKind.PdfDwg:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(white, null, System.Windows.Media.Geometry.Parse("M7,5 L20,5 L25,10 L25,27 L7,27 Z")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, FrozenPen(dark, 1.3), System.Windows.Media.Geometry.Parse("M7,5 L20,5 L25,10 L25,27 L7,27 Z M20,5 L20,11 L25,11")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, System.Windows.Media.Geometry.Parse("M20,5 L25,10 L20,10 Z")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(white, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(24, 23), 5.2, 5.2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, FrozenPen(dark, 1.3), new System.Windows.Media.EllipseGeometry(new System.Windows.Point(24, 23), 5.2, 5.2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, FrozenPen(lime, 1.6), System.Windows.Media.Geometry.Parse("M21.2,25.6 L26.4,20.4 M23.6,20.4 L26.4,20.4 L26.4,23.2")));
                break;
            case IconKind.Worksets:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(5, 8, 14, 8), 1, 1)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(5, 18, 14, 8), 1, 1)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M21,16 L21,12 C21,8 27,8 27,12")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(19, 16, 10, 9), 2, 2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(24, 20), 1.5, 1.5)));
                break;
            case IconKind.RvtNwc:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M6,6 L18,6 L22,10 L22,26 L6,26 Z M18,6 L18,11 L22,11")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M25,8 L25,22 M20,17 L25,22 L30,17")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, System.Windows.Media.Geometry.Parse("M9,16 L17,16 M9,20 L16,20")));
                break;
            default:
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, whitePen, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(6, 6, 20, 20), 2, 2)));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(null, limePen, System.Windows.Media.Geometry.Parse("M16,8 L16,24 M8,16 L24,16")));
                group.Children.Add(new System.Windows.Media.GeometryDrawing(lime, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(16, 16), 2.5, 2.5)));
                break;
        }

        // The procedural badge uses fixed 32-unit coordinates: centre (25.5, 6.5), a dark ring of
        // radius 5.5 and an orange dot of radius 4.
        if (updateAvailable)
        {
            var updateBadge = FrozenBrush("#F39C12");
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                dark, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(25.5, 6.5), 5.5, 5.5)));
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                updateBadge, null, new System.Windows.Media.EllipseGeometry(new System.Windows.Point(25.5, 6.5), 4, 4)));
        }

        // The clip radius of 5 trims strokes that run past the rounded background corners.
        group.ClipGeometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 32, 32), 5, 5);
        group.Freeze();
        var image = new System.Windows.Media.DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// ColorConverter parses "#RRGGBB" strings and throws on text it cannot parse. The brush is
    /// frozen so one instance can be shared by many frozen drawings.
    /// </summary>
    private static System.Windows.Media.Brush FrozenBrush(string color)
    {
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Round caps and joins soften stroke ends at 16-px sizes. The pen is frozen for the same
    /// sharing reason as the brushes.
    /// </summary>
    private static System.Windows.Media.Pen FrozenPen(System.Windows.Media.Brush brush, double thickness)
    {
        var pen = new System.Windows.Media.Pen(brush, thickness)
        {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Reuses a panel on the tab whose name matches case-insensitively, otherwise creates one. This
    /// lets several table rows with the same panel name share one panel.
    /// </summary>
    private static RibbonPanel GetOrCreatePanel(UIControlledApplication application, string panelName)
    {
        foreach (var p in application.GetRibbonPanels(TabName))
        {
            if (string.Equals(p.Name, panelName, StringComparison.OrdinalIgnoreCase))
                return p;
        }
        return application.CreateRibbonPanel(TabName, panelName);
    }

    /// <summary>
    /// The type lookup does not throw, so a missing service type means nothing starts and the field
    /// stays null. If Start throws, the assignment is skipped and no Stop is attempted later.
    /// </summary>
    private static void TryStartDeleteConfirmation(UIControlledApplication application)
    {
        try
        {
            var type = PluginContext.GetPluginAssembly().GetType("RalteVio.Services.DeleteConfirmationService", false);
            // Start must be a public static method taking the UIControlledApplication as its
            // single argument.
            type?.GetMethod("Start", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                ?.Invoke(null, new object?[] { application });
            _deleteConfirmationType = type;
        }
        catch { }
    }

    /// <summary>
    /// The finally block clears the stored type even when Stop throws, so the next start looks the
    /// type up again.
    /// </summary>
    private static void TryStopDeleteConfirmation()
    {
        try
        {
            _deleteConfirmationType?.GetMethod("Stop", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                ?.Invoke(null, null);
        }
        catch { }
        finally { _deleteConfirmationType = null; }
    }

    /// <summary>
    /// First installs the updater from the UpdaterPayload folder next to the plugin. It returns if
    /// a process named like the updater is already running or the executable is missing, and
    /// otherwise launches it with "--background". Every exception is swallowed, so startup never
    /// fails here.
    /// </summary>
    private static void TryEnsureUpdaterRunning()
    {
        try
        {
            PluginInstallEngine.TryInstallUpdaterFromDirectory(Path.Combine(PluginContext.Directory ?? "", "UpdaterPayload"), true);
            // GetProcessesByName takes the name without the ".exe" extension.
            if (Process.GetProcessesByName("ZALLAVEL.UPDATER").Length > 0) return;

            var updater = Path.Combine(PluginPaths.UpdaterRoot, "ZALLAVEL.UPDATER.exe");
            if (!File.Exists(updater)) return;

            // The working directory is the updater's own folder. UseShellExecute starts it through
            // the shell rather than as a direct child with redirected streams.
            Process.Start(new ProcessStartInfo
            {
                FileName = updater,
                Arguments = "--background",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(updater) ?? ""
            });
        }
        catch { }
    }

    /// <summary>
    /// Immutable row of the command table. OnStartup reads the panel name, button name, caption,
    /// proxy type, tooltip and icon kind from it when creating each button.
    /// </summary>
    private sealed class CommandDescriptor
    {
        public CommandDescriptor(
            string panelName,
            string name,
            string text,
            Type proxyType,
            string? tooltip,
            IconKind icon)
        {
            PanelName = panelName;
            Name = name;
            Text = text;
            ProxyType = proxyType;
            Tooltip = tooltip;
            Icon = icon;
        }

        public string PanelName { get; }
        public string Name { get; }
        public string Text { get; }
        public Type ProxyType { get; }
        public string? Tooltip { get; }
        public IconKind Icon { get; }
    }
}
