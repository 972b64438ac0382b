/*
 * Shows the plugin's update state and runs the user's update actions from it. Reload reads the
 * shared orchestrator's targets, last manifest and pending package, then picks one page state:
 * waiting on Revit, ready to install, update or repair available, or up to date. From that state
 * it rebuilds the version line, the action button, the notes and one row per Revit year.
 * Action_Click and Uninstall_Click run the long operations with _busyUi set, so a Reload that
 * arrives meanwhile returns early, and both call Reload in their finally blocks to redraw from the
 * new orchestrator state. During a download, _downloadCts, _downloadStartedUtc and _expectedBytes
 * are set before PrepareUpdateAsync, so ApplyProgress and Cancel_Click can use them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Zallavel.Updater.Domain;
using Zallavel.Updater.Update;

namespace Zallavel.Updater.UI.Pages;

public partial class UpdatesPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// True while an install, download, check or uninstall started from this page is running.
    /// Reload returns without touching the UI while it is set, and Action_Click ignores further
    /// clicks.
    /// </summary>
    private bool _busyUi;
    /// <summary>
    /// Created for each action click, then disposed and set to null in that click's finally block.
    /// It is null outside a running action, so Cancel_Click does nothing then.
    /// </summary>
    private System.Threading.CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Start time of the current download; ApplyProgress subtracts it from the current time to get
    /// the elapsed time for the remaining-time estimate.
    /// </summary>
    private System.DateTime _downloadStartedUtc;
    /// <summary>
    /// Package size in bytes, taken from the manifest before the download starts. ApplyProgress
    /// falls back to it when a progress report has no fraction or no total; zero means unknown.
    /// </summary>
    private long _expectedBytes;

    public UpdatesPage()
    {
        InitializeComponent();
        BrandLogoLoader.Apply(ProductLogo, false);
        // Fills the page from the orchestrator as soon as it is built, re-scanning targets because
        // refreshTargets defaults to true.
        Reload();
    }

    /// <summary>
    /// Pass refreshTargets false to redraw from the targets already known without re-scanning them.
    /// The whole method is skipped while _busyUi is set, so callers must clear the flag before
    /// calling it.
    /// </summary>
    public void Reload(bool refreshTargets = true)
    {
        if (_busyUi)
            return;

        BrandLogoLoader.Apply(ProductLogo, false);
        ErrorBanner.Visibility = System.Windows.Visibility.Collapsed;
        ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
        CancelButton.Visibility = System.Windows.Visibility.Collapsed;

        var orch = App.Services.Orchestrator;
        if (refreshTargets)
            orch.RefreshTargets(raiseEvent: false);
        // The installed version comes from the first target, in Targets order, that has the plugin
        // installed, or "—" if none has. Example: 2023 without the plugin and 2024 at 1.2.0 gives
        // "1.2.0".
        var installed = orch.Targets.Where(t => t.IsPluginInstalled).Select(t => t.InstalledVersion).FirstOrDefault() ?? "—";
        // Falls back from the live manifest to the version saved in settings, then to the
        // installed version, so remote is never null.
        var remote = orch.LastManifest?.Version ?? App.Services.Settings.Current.LastKnownRemoteVersion ?? installed;
        var shownInstalled = SemanticVersion.NormalizeDisplay(installed);
        var shownRemote = SemanticVersion.NormalizeDisplay(remote);
        var hasUpdate = orch.HasUpdateAvailable();
        var pending = orch.Pending?.Ready == true;
        // A target counts as waiting if it is in the WaitingForRevit state, or if a ready package
        // is pending and its Revit is running.
        var waitingTargets = orch.Targets
            .Where(t => t.IsPluginInstalled && (t.State == TargetUpdateState.WaitingForRevit
                        || (pending && t.IsRevitRunning)))
            .Select(t => t.RevitYear)
            .ToList();
        // The wait banner needs a ready pending package; a WaitingForRevit target with no ready
        // package falls through to the other branches.
        var waitingOnRevit = pending && waitingTargets.Count > 0;

        // The branch order sets the priority: waiting on Revit first, then a ready package, then
        // an update or repair, then up to date.
        if (waitingOnRevit)
        {
            var yearsText = string.Join(", ", waitingTargets.Select(y => "Revit " + y));
            WaitBanner.Visibility = System.Windows.Visibility.Visible;
            WaitTitle.Text = waitingTargets.Count == 1
                ? $"Закройте {yearsText}, чтобы закончить установку"
                : $"Закройте {yearsText}, чтобы закончить установку";
            WaitBody.Text = "Проекты сохранять в updater не нужно. Установка продолжится автоматически.";
            // Pending cannot be null here, because waitingOnRevit requires Pending?.Ready to be
            // true.
            VersionLine.Text = $"Осталось установить {SemanticVersion.NormalizeDisplay(orch.Pending!.Version)}";
            SetActionPrimary("Ожидание Revit", enabled: false);
            LaterButton.Content = "Напомнить позже";
            LaterButton.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            WaitBanner.Visibility = System.Windows.Visibility.Collapsed;
            LaterButton.Content = "Позже";

            if (pending)
            {
                VersionLine.Text = BuildVersionLine(shownInstalled,
                    SemanticVersion.NormalizeDisplay(orch.Pending!.Version), orch.LastManifest, ready: true);
                SetActionPrimary($"Установить {SemanticVersion.NormalizeDisplay(orch.Pending.Version)}");
                LaterButton.Visibility = System.Windows.Visibility.Visible;
            }
            else if (hasUpdate)
            {
                // A repair-only case shows that files need restoring instead of a version arrow,
                // and it relabels the action button as a repair.
                var repairOnly = orch.HasRepairOnly();
                VersionLine.Text = repairOnly
                    ? $"{shownInstalled} · нужно восстановить файлы"
                    : BuildVersionLine(shownInstalled, shownRemote, orch.LastManifest, ready: false);
                SetActionPrimary(repairOnly ? "Восстановить установку" : $"Обновить до {shownRemote}");
                LaterButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                var hasInstalled = orch.Targets.Any(t => t.IsPluginInstalled);
                VersionLine.Text = hasInstalled
                    ? $"{shownInstalled} · установлена последняя версия"
                    : "Плагин не установлен";
                // With nothing to install, the button switches to the secondary style;
                // Action_Click then falls through to a check cycle.
                SetActionSecondary("Проверить обновления");
                LaterButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        // Visibility comes only from CanUninstallPlugin, independent of which update branch was
        // chosen above.
        UninstallCard.Visibility = orch.CanUninstallPlugin()
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        // Release notes, and the version arrow in target rows, appear only when there is something
        // to install: either an update is available or a package is ready.
        FillNotes(orch.LastManifest?.ReleaseNotes, hasUpdate || pending);
        FillTargets(orch, hasUpdate || pending, pending);
    }

    /// <summary>
    /// Joins its segments with " · ", leaving out the date and the size when they format to empty.
    /// Example: installed "1.2.0", remote "1.3.0", empty date and size and ready false give "1.2.0
    /// → 1.3.0".
    /// </summary>
    private static string BuildVersionLine(string installed, string remote, UpdateManifest? manifest, bool ready)
    {
        var parts = new System.Collections.Generic.List<string> { $"{installed} → {remote}" };

        var date = UiText.FormatDate(manifest?.ReleaseDate);
        if (!string.IsNullOrEmpty(date))
            parts.Add(date);

        var size = UiText.FormatBytes(UiText.UniquePackageSize(manifest));
        if (!string.IsNullOrEmpty(size))
            parts.Add(size);

        if (ready)
            parts.Add("готово к установке");

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The same button is reused across page states, so its style is looked up and replaced on
    /// every call; it is enabled unless the caller passes false.
    /// </summary>
    private void SetActionPrimary(string text, bool enabled = true)
    {
        ActionButton.Content = text;
        ActionButton.Style = (System.Windows.Style)FindResource("PrimaryButton");
        ActionButton.IsEnabled = enabled;
    }

    private void SetActionSecondary(string text)
    {
        ActionButton.Content = text;
        ActionButton.Style = (System.Windows.Style)FindResource("SecondaryButton");
        ActionButton.IsEnabled = true;
    }

    private void FillNotes(Domain.ReleaseNotesSection? notes, bool show)
    {
        // Cleared first so that repeated Reload calls do not add the same rows again.
        NotesList.Items.Clear();
        if (!show || notes is null)
        {
            WhatsNewBox.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        // Puts the categories in a fixed order, New then Improvements then Fixes, and keeps the
        // first five items overall. Example: 4 new items and 3 fixes show all 4 new items and 1
        // fix.
        var lines = notes.New.Select(x => ("Новое", x))
            .Concat(notes.Improvements.Select(x => ("Улучшения", x)))
            .Concat(notes.Fixes.Select(x => ("Исправления", x)))
            .Take(5)
            .ToList();

        // When all three lists are empty the box is hidden, the same as when there are no notes at
        // all.
        if (lines.Count == 0)
        {
            WhatsNewBox.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        WhatsNewBox.Visibility = System.Windows.Visibility.Visible;
        foreach (var (kind, text) in lines)
            NotesList.Items.Add(CreateNote(kind, text));
    }

    /// <summary>
    /// The badge is fixed at 92 wide and docked left. The body, as the last child, fills the rest
    /// of the row and wraps inside it.
    /// </summary>
    private static DockPanel CreateNote(string kind, string text)
    {
        var badge = new TextBlock
        {
            Text = kind,
            Width = 92,
            FontSize = 12,
            Foreground = InkMuted()
        };
        var body = new TextBlock
        {
            Text = text,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = Ink()
        };
        var row = new DockPanel { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
        DockPanel.SetDock(badge, System.Windows.Controls.Dock.Left);
        row.Children.Add(badge);
        row.Children.Add(body);
        return row;
    }

    private void FillTargets(UpdateOrchestrator orch, bool hasUpdate, bool pending)
    {
        TargetsList.Items.Clear();
        // Rows are made only for years where Revit itself is installed. The EmptyTargets
        // placeholder shows when there are none.
        var revitTargets = orch.Targets.Where(t => t.IsRevitInstalled).ToList();
        EmptyTargets.Visibility = revitTargets.Count == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        for (var index = 0; index < revitTargets.Count; index++)
        {
            // isLast lets the final row drop its bottom separator.
            TargetsList.Items.Add(CreateTargetRow(orch, revitTargets[index], hasUpdate, pending,
                isLast: index == revitTargets.Count - 1));
        }
    }

    private System.Windows.Controls.Border CreateTargetRow(
        UpdateOrchestrator orch, InstalledBimTarget t, bool hasUpdate, bool pending, bool isLast)
    {
        var installed = t.IsPluginInstalled
            ? SemanticVersion.NormalizeDisplay(t.InstalledVersion)
            : "—";
        // The arrow is added only when the manifest version is newer than this target's own
        // version, and a missing version is compared as "0.0.0". Example: a target at 1.2.0 with
        // manifest 1.3.0 shows "1.2.0 → 1.3.0", while a target already at 1.3.0 stays "1.3.0".
        if (hasUpdate && t.IsPluginInstalled && orch.LastManifest is not null)
        {
            if (SemanticVersion.IsNewer(orch.LastManifest.Version, t.InstalledVersion ?? "0.0.0"))
                installed = $"{installed} → {SemanticVersion.NormalizeDisplay(orch.LastManifest.Version)}";
        }

        var status = ResolveStatus(orch, t, hasUpdate, pending);
        // Decides both the dot colour and whether the row gets a repair button.
        var needsRepair = orch.YearNeedsRepair(t);

        // Three columns: the badge takes its own width, the texts take all remaining width, and
        // the status with any button sits at its own width on the right.
        var grid = new System.Windows.Controls.Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var badge = new System.Windows.Controls.Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new System.Windows.CornerRadius(8),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x5F, 0xD4)),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "R",
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 18,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, -1, 0, 0)
            }
        };

        var texts = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(12, 0, 12, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        texts.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"Revit {t.RevitYear}",
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 14,
            Foreground = Ink()
        });
        texts.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"{installed}",
            Margin = new System.Windows.Thickness(0, 2, 0, 0),
            FontSize = 12,
            Foreground = InkMuted()
        });

        var statusPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        statusPanel.Children.Add(new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = StatusBrush(t, needsRepair, pending, hasUpdate),
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        statusPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = status,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = Ink()
        });

        var right = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        right.Children.Add(statusPanel);

        // Repair is offered only while the page is in an update state; failing that, failed
        // targets get a retry button. Both buttons call Action_Click, which acts on the whole
        // orchestrator and not on this row alone.
        if (needsRepair && hasUpdate)
        {
            right.Children.Add(TargetActionButton("Восстановить"));
        }
        else if (t.State == TargetUpdateState.Failed)
        {
            right.Children.Add(TargetActionButton("Повторить"));
        }

        System.Windows.Controls.Grid.SetColumn(badge, 0);
        System.Windows.Controls.Grid.SetColumn(texts, 1);
        System.Windows.Controls.Grid.SetColumn(right, 2);

        grid.Children.Add(badge);
        grid.Children.Add(texts);
        grid.Children.Add(right);

        var border = new System.Windows.Controls.Border
        {
            Style = (System.Windows.Style)FindResource("ListRow")
        };
        // A 1-pixel bottom separator goes on every row except the last.
        border.BorderThickness = isLast
            ? new System.Windows.Thickness(0)
            : new System.Windows.Thickness(0, 0, 0, 1);
        border.Padding = new System.Windows.Thickness(8, 12, 8, 12);
        border.Child = grid;
        return border;
    }

    private System.Windows.Controls.Button TargetActionButton(string caption)
    {
        var button = new System.Windows.Controls.Button { Content = caption };
        button.Style = (System.Windows.Style)FindResource("CompactButton");
        button.Margin = new System.Windows.Thickness(12, 0, 0, 0);
        button.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        button.Click += Action_Click;
        return button;
    }

    /// <summary>
    /// Checks run in order of priority: failure gives the danger colour, then waiting or repair
    /// gives muted, then any pending work gives accent, and anything else gives OK. A target that
    /// needs repair stays muted even when hasUpdate is true.
    /// </summary>
    private static System.Windows.Media.Brush StatusBrush(
        InstalledBimTarget t, bool repair, bool pending, bool hasUpdate)
    {
        if (t.State == TargetUpdateState.Failed)
            return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brush.DangerInk");
        if (t.State == TargetUpdateState.WaitingForRevit || (pending && t.IsRevitRunning) || repair)
            return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brush.InkMuted");
        if (hasUpdate || t.State is TargetUpdateState.ReadyToInstall or TargetUpdateState.UpdateAvailable or TargetUpdateState.Installing)
            return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brush.Accent");
        return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brush.Ok");
    }

    /// <summary>
    /// The first matching check wins. Because the ready-package check comes before Installing,
    /// Downloading and Failed, a target whose Revit is closed reads "Готово" whenever a package is
    /// pending, whatever its state.
    /// </summary>
    private static string ResolveStatus(
        UpdateOrchestrator orch, InstalledBimTarget t, bool hasUpdate, bool pending)
    {
        if (!t.IsPluginInstalled)
            return "Не установлен";
        if (t.State == TargetUpdateState.WaitingForRevit || (pending && t.IsRevitRunning))
            return "Revit открыт";
        if (t.State == TargetUpdateState.ReadyToInstall || (pending && !t.IsRevitRunning))
            return "Готово";
        if (t.State == TargetUpdateState.Installing)
            return "Установка…";
        if (t.State == TargetUpdateState.Downloading)
            return "Скачивание…";
        if (t.State == TargetUpdateState.Failed)
            return "Ошибка";
        if (orch.YearNeedsRepair(t))
            return "Файлы неполные";
        // Targets with an update available read "Готово", the same as a ready package.
        if (hasUpdate || t.State == TargetUpdateState.UpdateAvailable)
            return "Готово";
        return "Актуально";
    }

    private void OpenChangelog_Click(object sender, RoutedEventArgs e)
    {
        // Navigates only when the page is hosted in MainWindow; in any other window the click does
        // nothing.
        if (Window.GetWindow(this) is MainWindow main)
            main.Navigate("changelog");
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // Only closes the host window; no update or orchestrator state is changed.
        Window.GetWindow(this)?.Close();
    }

    /// <summary>
    /// Action_Click catches the OperationCanceledException that comes out of the awaited download
    /// and keeps the error banner hidden.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _downloadCts?.Cancel();

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        var orch = App.Services.Orchestrator;
        var owner = Window.GetWindow(this);
        // Uninstalling is refused while any Revit year reported by RevitYearsBlockingUninstall is
        // open.
        var running = orch.RevitYearsBlockingUninstall();
        if (running.Count > 0)
        {
            var years = string.Join(", ", running.Select(y => "Revit " + y));
            MessageBox.Show(owner,
                $"Закройте {years}. Пока Revit открыт, файлы плагина заняты.",
                "ZALLAVEL", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            owner,
            "Удалить ZALLAVEL.BIM из всех версий Revit на этом компьютере?\n\n"
            + "Updater останется в трее. Поставить плагин снова можно установщиком с zallavel.example.",
            "Удалить плагин",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;

        // The uninstall runs synchronously on the UI thread. _busyUi blocks any Reload during it
        // and is cleared in finally before the last Reload, so the page redraws.
        _busyUi = true;
        UninstallCard.IsEnabled = false;
        ErrorBanner.Visibility = System.Windows.Visibility.Collapsed;
        try
        {
            App.Services.Orchestrator.UninstallPlugin();
            App.Services.Tray.UpdateStatus();
        }
        catch (Exception ex)
        {
            // Shows the raw exception message, whereas Action_Click passes errors through
            // FriendlyError.
            ErrorText.Text = ex.Message;
            ErrorBanner.Visibility = System.Windows.Visibility.Visible;
        }
        finally
        {
            _busyUi = false;
            UninstallCard.IsEnabled = true;
            Reload();
        }
    }

    /// <summary>
    /// async void event handler: every failure is caught inside, and the finally block always
    /// restores the button and redraws the page.
    /// </summary>
    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        var orch = App.Services.Orchestrator;

        // If a ready package is waiting on an open Revit and nothing newer is available, a click
        // only refreshes the page. This runs before the _busyUi check, so it never starts an
        // operation.
        if (orch.Pending?.Ready == true
            && orch.Targets.Any(t => t.IsPluginInstalled
                && (t.State == TargetUpdateState.WaitingForRevit || t.IsRevitRunning))
            && !orch.HasUpdateAvailable())
        {
            Reload();
            return;
        }

        if (_busyUi)
            return;

        _busyUi = true;
        ActionButton.IsEnabled = false;
        LaterButton.Visibility = System.Windows.Visibility.Collapsed;
        ErrorBanner.Visibility = System.Windows.Visibility.Collapsed;
        _downloadCts = new System.Threading.CancellationTokenSource();

        try
        {
            // Three paths, tried in order: a ready package is installed, an available update is
            // downloaded and then installed, and otherwise a check cycle runs.
            if (orch.Pending?.Ready == true)
            {
                ActionButton.Content = "Установка…";
                App.Services.TryInstallReady(interactive: true);
                // Returning inside try still runs the finally block, which clears the flags and
                // reloads.
                return;
            }

            if (orch.HasUpdateAvailable())
            {
                // Size and start time are captured before the first progress callback can arrive.
                _expectedBytes = UiText.UniquePackageSize(orch.LastManifest);
                _downloadStartedUtc = System.DateTime.UtcNow;
                ProgressPanel.Visibility = System.Windows.Visibility.Visible;
                CancelButton.Visibility = System.Windows.Visibility.Visible;
                DownloadBar.Value = 0;
                ProgressLeft.Text = "Скачивание…";
                ProgressRight.Text = "";
                ActionButton.Content = "Скачивание…";
                ActionButton.Style = (System.Windows.Style)FindResource("PrimaryButton");

                // Progress<T> created on the UI thread posts its callbacks back to that thread, so
                // ApplyProgress can update controls directly.
                var progress = new System.Progress<Networking.DownloadProgress>(ApplyProgress);
                await orch.PrepareUpdateAsync(progress, _downloadCts.Token);

                ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
                CancelButton.Visibility = System.Windows.Visibility.Collapsed;
                ActionButton.Content = "Установка…";
                App.Services.TryInstallReady(interactive: true);
                return;
            }

            ActionButton.Content = "Проверка…";
            await App.Services.RunCheckCycleAsync(true, interactive: true);
        }
        catch (System.OperationCanceledException)
        {
            // A cancellation is a silent stop, not an error.
            ErrorBanner.Visibility = System.Windows.Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ErrorText.Text = FriendlyError(ex);
            ErrorBanner.Visibility = System.Windows.Visibility.Visible;
        }
        finally
        {
            // After disposal the field is set to null, so a late Cancel_Click does nothing.
            _downloadCts?.Dispose();
            _downloadCts = null;
            _busyUi = false;
            ActionButton.IsEnabled = true;
            ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
            CancelButton.Visibility = System.Windows.Visibility.Collapsed;
            Reload();
        }
    }

    private void ApplyProgress(Networking.DownloadProgress p)
    {
        var fraction = p.Fraction;
        // When the report gives no positive fraction, received bytes divided by expected bytes is
        // used instead. Example: 25 MB received of an expected 100 MB with fraction 0 gives 0.25,
        // so the bar shows 25.
        if (fraction <= 0 && _expectedBytes > 0 && p.Received > 0)
            fraction = System.Math.Clamp((double)p.Received / _expectedBytes, 0, 1);

        DownloadBar.Value = System.Math.Clamp(fraction * 100, 0, 100);
        // The report's own total is preferred over the manifest size. With any total the label
        // shows received and total bytes; without one it shows received bytes only.
        var total = p.Total > 0 ? p.Total : _expectedBytes;
        ProgressLeft.Text = total > 0
            ? $"{UiText.FormatBytes(p.Received)} из {UiText.FormatBytes(total)}"
            : UiText.FormatBytes(p.Received);
        // The remaining time is estimated from the time elapsed since the start and the fraction
        // done.
        ProgressRight.Text = UiText.FormatRemaining(System.DateTime.UtcNow - _downloadStartedUtc, fraction);
    }

    private static string FriendlyError(Exception ex)
    {
        // Network failures map to a check-your-connection message, and messages mentioning SHA,
        // hash or "хеш" (any case) map to a damaged-package message. Anything else gets a general
        // prefix followed by the raw message.
        if (ex is System.Net.Http.HttpRequestException)
            return "Нет сети или сервер обновлений недоступен. Проверьте интернет и нажмите «Проверить обновления».";
        if (ex.Message.Contains("SHA", System.StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("хеш", System.StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("hash", System.StringComparison.OrdinalIgnoreCase))
            return "Пакет повреждён или подменён. Повторите загрузку. Если ошибка останется — скачайте Setup с zallavel.example.";
        return "Не удалось обновить ZALLAVEL.BIM. " + ex.Message;
    }

    /// <summary>
    /// Looked up again from application resources on every call, not cached.
    /// </summary>
    private static System.Windows.Media.Brush Ink()
        => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brush.Ink");

    private static System.Windows.Media.Brush InkMuted()
        => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brush.InkMuted");
}
