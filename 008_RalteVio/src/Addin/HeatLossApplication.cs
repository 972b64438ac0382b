/*
 * Registers a Revit external application that builds one ribbon tab of push buttons, grouped into
 * named panels, with each button bound by class name to a command in this same assembly. Startup
 * also starts two background services, and shutdown stops them in the reverse order. The about
 * button first shows a "checking" tooltip. A worker task then queries activation and update status
 * once, and the result is posted back through the dispatcher captured at startup. Panels are
 * looked up by name before being created, so buttons given the same panel name share one panel in
 * call order.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;

namespace RalteVio.Addin;

public class HeatLossApplication : IExternalApplication
{
    /// <summary>
    /// This one string is used to create the tab and to list and create panels under it, so all
    /// three uses depend on it staying identical.
    /// </summary>
    private const string TabName = "ZALLAVEL BIM";

    public Result OnStartup(UIControlledApplication application)
    {
        // Creating the tab throws when it cannot be made, for example when a tab with this name
        // already exists. The empty catch lets startup go on and place panels in whatever tab
        // carries this name.
        try { application.CreateRibbonTab(TabName); } catch { }
        // Every button gets this path, so Revit loads each command class from this DLL.
        string assembly = System.Reflection.Assembly.GetExecutingAssembly().Location;

        // Only this button's return value is kept, because its tooltip and icon are rewritten
        // later. The value may be null.
        var aboutButton = Add(GetOrCreatePanel(application, "Управление"), assembly, "EvnetecAbout", "О программе", "RalteVio.Commands.AboutCommand", RibbonIconKind.About, "Сведения о плагине, информация об обновлениях. Проверка новых версий и просмотр изменений последней версии, переход на сайт и ознакомление с обновлениями.");
        StartAboutStatusRefresh(aboutButton);
        Add(GetOrCreatePanel(application, "Управление"), assembly, "EvnetecActivation", "Лицензия", "RalteVio.Commands.ActivationCommand", RibbonIconKind.Activation, "Статус лицензии, тариф и управление подпиской.");
        Add(GetOrCreatePanel(application, "Генерация"), assembly, "EvnetecSpotElevations", "Высотные\nотметки", "RalteVio.Commands.PlaceLevelSpotElevationsCommand", RibbonIconKind.SpotElevations, "Пакетная расстановка высотных отметок выбранных уровней на разрезе, фасаде или заблокированном 3D-виде.");
        Add(GetOrCreatePanel(application, "Генерация"), assembly, "EvnetecTwoPointDimension", "Размеры по\nдвум точкам", "RalteVio.Commands.TwoPointDimensionCommand", RibbonIconKind.Dimensions, "Создаёт размерную цепочку по двум точкам для выбранных категорий с привязкой по оси или по поверхности.");
        Add(GetOrCreatePanel(application, "Генерация"), assembly, "EvnetecMultiConnect", "Мульти\nподключение", "RalteVio.Commands.MultiConnectCommand", RibbonIconKind.MultiConnect, "Подключает свободные коннекторы оборудования к выделенным трубам и воздуховодам. Перед запуском выделите магистрали, затем выберите оборудование и нажмите «Готово».");
        Add(GetOrCreatePanel(application, "Генерация"), assembly, "EvnetecOpenings", "Отверстия", "RalteVio.Commands.OpeningsCommand", RibbonIconKind.Openings, "Внедрение заданий на отверстия из связанного файла и маркировка отверстий на планах, разрезах и фасадах.");
        Add(GetOrCreatePanel(application, "Расчёты"), assembly, "EvnetecHeatLoss", "Теплопотери", "RalteVio.Commands.HeatLossCommand", RibbonIconKind.HeatLoss, "Расчет теплопотерь по связанному файлу АР, вывод отчета в Excel формате.");
        Add(GetOrCreatePanel(application, "Оформление"), assembly, "EvnetecAlignViews", "Выравнивание\nвидов", "RalteVio.Commands.AlignViewsCommand", RibbonIconKind.AlignViews, "Выравнивает видовые экраны по осям и основной надписи. Заголовки совмещаются по центру текста относительно основной надписи.");
        Add(GetOrCreatePanel(application, "Оформление"), assembly, "EvnetecSheetRenumber", "Нумерация\nлистов", "RalteVio.Commands.SheetRenumberCommand", RibbonIconKind.SheetRenumber, "Группирует листы по диспетчеру проекта, показывает предварительные номера и выполняет безопасную пакетную перенумерацию.");
        Add(GetOrCreatePanel(application, "Оформление"), assembly, "EvnetecLinkVisibility", "Видимость\nсвязей", "RalteVio.Commands.LinkVisibilityCommand", RibbonIconKind.LinkVisibility, "Скрывает или показывает выбранные категории в связанных файлах на планах, разрезах, фасадах и 3D-видах, не меняя категории основной модели.");
        Add(GetOrCreatePanel(application, "Проверка"), assembly, "EvnetecDuplicates", "Дубликаты", "RalteVio.Commands.DuplicateElementsCommand", RibbonIconKind.Duplicates, "Находит элементы с идентичной геометрией на активном виде. Позволяет выбрать, изолировать или удалить более поздние дубли.");
        Add(GetOrCreatePanel(application, "Проверка"), assembly, "EvnetecArKjVisual", "Визуальный\nанализ", "RalteVio.Commands.ArKjVisualAnalysisCommand", RibbonIconKind.ArKjVisual, "Визуальный анализ соответствия моделей АР и КЖ: проверочные 3D-виды по этажам, стены и плиты.");
        Add(GetOrCreatePanel(application, "Выгрузка"), assembly, "EvnetecPdfDwgExport", "PDF / DWG", "RalteVio.Commands.PdfDwgExportCommand", RibbonIconKind.PdfDwg, "Пакетный экспорт листов, видов и спецификаций в PDF и DWG.");
        Add(GetOrCreatePanel(application, "Выгрузка"), assembly, "EvnetecRsManager", "RVT / NWC", "RalteVio.Commands.RsManagerCommand", RibbonIconKind.RvtNwc, "Открывает RS Manager для пакетной выгрузки моделей RVT и NWC.");
        Add(GetOrCreatePanel(application, "Совместная работа"), assembly, "EvnetecWorksetReleaser", "Освобождение\nРН", "RalteVio.Commands.WorksetReleaserCommand", RibbonIconKind.Worksets, "Освобождает рабочие наборы моделей Revit Server, а также локальных и сетевых директорий, через отдельный безопасный процесс.");
        Add(GetOrCreatePanel(application, "Совместная работа"), assembly, "EvnetecCreateTask", "Создать\nзадачу", "RalteVio.Commands.CreateTaskCommand", RibbonIconKind.TaskCreate, "Создаёт задачу с контекстом модели, выбранными элементами и снимками.");
        Add(GetOrCreatePanel(application, "Совместная работа"), assembly, "EvnetecTaskStatus", "Статус\nзадачи", "RalteVio.Commands.TaskStatusCommand", RibbonIconKind.TaskStatus, "Статус заявок, принявший BIM-координатор и комментарии по заявке.");
        Add(GetOrCreatePanel(application, "Совместная работа"), assembly, "EvnetecRevitSettings", "Настройки\nRevit", "RalteVio.Commands.RevitSettingsCommand", RibbonIconKind.RevitSettings, "Защита от случайного удаления групп, сборок и видов на листах. Автоосвобождение рабочих наборов после синхронизации.");
        // The services start only after every button exists, and OnShutdown stops them in the
        // opposite order.
        DeleteConfirmationService.Start(application);
        SpotHostCleanupService.Start(application);
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        SpotHostCleanupService.Stop();
        DeleteConfirmationService.Stop();
        return Result.Succeeded;
    }

    /// <summary>
    /// The internal name must be unique within the ribbon, and the command string must be the full
    /// class name of a command in the assembly. The method returns null when the added item is not
    /// a PushButton.
    /// </summary>
    private static PushButton? Add(RibbonPanel panel, string assembly, string name, string text, string command, RibbonIconKind icon, string tooltip)
    {
        var data = new PushButtonData(name, text, assembly, command)
        {
            ToolTip = tooltip
        };
        // These names must match the button names exactly and case-sensitively, so renaming a
        // button silently drops it from this list. Listed commands use a class that always reports
        // available, so they stay enabled even with no document open. Other buttons keep Revit's
        // default availability.
        if (name == "EvnetecAbout" || name == "EvnetecActivation" || name == "EvnetecWorksetReleaser" || name == "EvnetecRsManager" || name == "EvnetecRevitSettings" || name == "EvnetecCreateTask" || name == "EvnetecTaskStatus")
            data.AvailabilityClassName = typeof(AlwaysAvailableCommand).FullName;
        // One icon kind is loaded at 16 and 32 pixels, for the small and large button forms.
        data.Image = RibbonIconLoader.Load(icon, 16);
        data.LargeImage = RibbonIconLoader.Load(icon, 32);
        data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://plugin-vendor.example/"));
        return panel.AddItem(data) as PushButton;
    }

    /// <summary>
    /// Returns at once when the about button could not be created, so no worker is started.
    /// </summary>
    private static void StartAboutStatusRefresh(PushButton? button)
    {
        if (button == null) return;
        // The dispatcher is captured here, on the startup thread, because the continuation runs on
        // a pool thread. Reading CurrentDispatcher there would give a different dispatcher, not
        // the one owning the ribbon.
        var dispatcher = Dispatcher.CurrentDispatcher;
        // A placeholder is shown immediately, so startup never waits on the activation or update
        // checks.
        ApplyAboutStatus(button, "Лицензия: проверяется", "Обновления: проверяются", false);
        Task.Run(async () =>
        {
            var activation = new ActivationService();
            // The activation queries sit outside the try. If they throw, the task faults, the
            // continuation returns early, and the placeholder text stays.
            bool activated = activation.IsActivated();
            var activeUntil = activation.ActiveUntil();
            // The expiry date is appended as day.month.year only when ActiveUntil has a value.
            // Otherwise the license line ends after the active wording.
            string license = activated
                ? "Лицензия: активна" + (activeUntil.HasValue ? " до " + activeUntil.Value.ToString("dd.MM.yyyy") : string.Empty)
                : "Лицензия: не активна";
            try
            {
                // ConfigureAwait(false) keeps the rest of the lambda on the pool. Nothing in it
                // touches UI objects, so no context is needed.
                var update = await new UpdateService().CheckAsync().ConfigureAwait(false);
                // A null result or a version that is not newer yields the up-to-date text. Because
                // the flag compares with true, a null result also counts as no update.
                return new AboutRibbonState
                {
                    License = license,
                    Update = update != null && update.IsNewer ? "Доступно обновление: " + update.Version : "Установлена последняя версия",
                    UpdateAvailable = update?.IsNewer == true
                };
            }
            catch
            {
                // Any exception from the update check still keeps the computed license text and
                // only replaces the update line.
                return new AboutRibbonState
                {
                    License = license,
                    Update = "Обновления: проверка недоступна",
                    UpdateAvailable = false
                };
            }
        }).ContinueWith(task =>
        {
            // Faulted or canceled tasks leave the placeholder in place. Only a completed task's
            // result is safe to read.
            if (task.Status != TaskStatus.RanToCompletion) return;
            var state = task.Result;
            // BeginInvoke queues the ribbon change on the captured UI dispatcher without blocking
            // the pool thread.
            dispatcher.BeginInvoke(new Action(() => ApplyAboutStatus(button, state.License, state.Update, state.UpdateAvailable)));
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// The tooltip has three lines: a fixed header, the license status, and the update status. The
    /// long description is cleared, and the about icon is reloaded in the variant chosen by
    /// updateAvailable.
    /// </summary>
    private static void ApplyAboutStatus(PushButton button, string license, string update, bool updateAvailable)
    {
        string tooltip = "ZALLAVEL.BIM 1.0.20\n" + license + "\n" + update;
        button.ToolTip = tooltip;
        button.LongDescription = "";
        button.Image = RibbonIconLoader.Load(RibbonIconKind.About, 16, updateAvailable);
        button.LargeImage = RibbonIconLoader.Load(RibbonIconKind.About, 32, updateAvailable);
    }

    /// <summary>
    /// This type carries the worker's three results to the UI thread as one object returned by the
    /// task.
    /// </summary>
    private sealed class AboutRibbonState
    {
        public string License { get; set; } = "";
        public string Update { get; set; } = "";
        public bool UpdateAvailable { get; set; }
    }

    /// <summary>
    /// Panels in the tab are matched by name, ignoring case, and the first match is returned. A new
    /// panel is created only when none match, so later Add calls with the same name reuse it.
    /// </summary>
    private static RibbonPanel GetOrCreatePanel(UIControlledApplication application, string name)
    {
        foreach (RibbonPanel panel in application.GetRibbonPanels(TabName))
        {
            if (string.Equals(panel.Name, name, StringComparison.OrdinalIgnoreCase)) return panel;
        }
        return application.CreateRibbonPanel(TabName, name);
    }
}

/// <summary>
/// Revit finds this class through its full name string. It reports the command as available
/// regardless of document state or selected categories.
/// </summary>
public sealed class AlwaysAvailableCommand : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {
        return true;
    }
}
