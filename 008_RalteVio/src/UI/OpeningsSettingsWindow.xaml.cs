/*
 * Lets the user edit the opening configuration profiles held in one OpeningsConfigRoot against the
 * open Revit document: the profile name, the linear dimension type, a grid mapping linked-file
 * assignment types to host opening types, and a grid mapping opening types to tag types. Grid rows
 * are built from copies of the current profile's mappings, and the profile's lists are replaced
 * only by CommitCurrentProfileMappings, which Save and export call. Add, copy, delete and import
 * switch _profile and then always rerun LoadDimensionTypes and ReloadGrids to rebuild the combo
 * and both grids. Symbol choices go through ShowPicker, a modal list built in code with search
 * and, for linked files, a link filter. Rows report a status through OpeningMappingResolver and
 * are re-resolved ("healed") before committing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using RalteVio.Model.Openings;
using RalteVio.Services;
using RalteVio.Services.Openings;

namespace RalteVio.UI
{
    public partial class OpeningsSettingsWindow : Window
    {
        /// <summary>
        /// Host document used for every collector, status check and heal in this window.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Whole configuration, edited in place: profiles are added, removed or replaced directly
        /// in its Profiles list, and Save sets its ActiveProfileId.
        /// </summary>
        private readonly OpeningsConfigRoot _root;
        /// <summary>
        /// Profile shown in the editor; add, copy, delete and import point it at another profile.
        /// </summary>
        private OpeningsProfile _profile;

        /// <summary>
        /// Rows of the insertion grid; until a commit these rows, not the profile's list, hold the
        /// edited mappings.
        /// </summary>
        private readonly ObservableCollection<InsertionMappingRow> _insertion = new ObservableCollection<InsertionMappingRow>();
        /// <summary>
        /// Rows of the tag grid, with the same commit rule as the insertion rows.
        /// </summary>
        private readonly ObservableCollection<TagMappingRow> _tags = new ObservableCollection<TagMappingRow>();
        /// <summary>
        /// Dimension type choices; index 0 is always the default entry whose Type is null.
        /// </summary>
        private readonly List<DimensionTypeOption> _dimOptions = new List<DimensionTypeOption>();

        public OpeningsSettingsWindow(Document doc, OpeningsConfigRoot root, OpeningsProfile profile)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _root = root ?? throw new ArgumentNullException(nameof(root));
            // Without an explicit profile the root's active profile is edited.
            _profile = profile ?? root.GetActiveProfile();
            // _profile is assigned before the XAML is loaded, so selection handlers that read it
            // find it set.
            InitializeComponent();
            Theme.Apply(this);

            ProfileNameBox.Text = _profile.Name;
            LoadDimensionTypes();
            ReloadGrids();
        }

        /// <summary>
        /// Rebuilds the dimension type list from the linear DimensionType elements of the document,
        /// sorted by name, and selects the entry stored in the profile.
        /// </summary>
        private void LoadDimensionTypes()
        {
            _dimOptions.Clear();
            // Default entry with a null Type; choosing it clears the profile's stored dimension
            // type.
            _dimOptions.Add(new DimensionTypeOption(null, "(по умолчанию — первый линейный)"));
            foreach (DimensionType dt in new FilteredElementCollector(_doc)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.Linear)
                .OrderBy(t => t.Name))
            {
                _dimOptions.Add(new DimensionTypeOption(dt, dt.Name));
            }

            DimensionTypeCombo.ItemsSource = _dimOptions;
            // First match is by UniqueId, ignoring case, against the profile's stored id.
            var cur = _dimOptions.FirstOrDefault(o => o.Type != null && string.Equals(o.Type.UniqueId, _profile.DimensionTypeUniqueId, StringComparison.OrdinalIgnoreCase));
            // The stored name is a fallback used only when no id matches, for example after the
            // type was recreated with a new UniqueId but the same name.
            if (cur == null && !string.IsNullOrWhiteSpace(_profile.DimensionTypeName))
            {
                cur = _dimOptions.FirstOrDefault(o => o.Type != null && string.Equals(o.Type.Name, _profile.DimensionTypeName, StringComparison.OrdinalIgnoreCase));
            }
            // With neither match the default entry is selected; if this changes the selection, the
            // selection handler writes the empty id and name back into the profile.
            DimensionTypeCombo.SelectedItem = cur ?? _dimOptions[0];
        }

        /// <summary>
        /// Writes the chosen dimension type straight into the profile as soon as the selection
        /// changes, so profile switches keep it without a commit.
        /// </summary>
        private void DimensionTypeCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var sel = DimensionTypeCombo.SelectedItem as DimensionTypeOption;
            if (sel == null || _profile == null)
            {
                return;
            }

            // The default entry stores empty strings rather than null for both id and name.
            if (sel.Type == null)
            {
                _profile.DimensionTypeUniqueId = string.Empty;
                _profile.DimensionTypeName = string.Empty;
            }
            else
            {
                _profile.DimensionTypeUniqueId = sel.Type.UniqueId;
                _profile.DimensionTypeName = sel.Type.Name;
            }
        }

        /// <summary>
        /// Refills both grids from the current profile; a null mapping list in the profile is
        /// treated as empty.
        /// </summary>
        private void ReloadGrids()
        {
            _insertion.Clear();
            foreach (var m in _profile.InsertionMappings ?? new List<OpeningTypeMapping>())
            {
                // Each row gets its own copy, so row edits do not touch the profile's mapping
                // objects.
                _insertion.Add(new InsertionMappingRow(CloneInsertion(m)));
            }
            InsertionGrid.ItemsSource = _insertion;

            _tags.Clear();
            foreach (var m in _profile.TagMappings ?? new List<OpeningTagMapping>())
            {
                _tags.Add(new TagMappingRow(CloneTag(m)));
            }
            TagGrid.ItemsSource = _tags;
            // Statuses start as "—" in new rows and are computed here against the document.
            RefreshStatuses();
        }

        private void RefreshStatuses_OnClick(object sender, RoutedEventArgs e)
        {
            RefreshStatuses();
        }

        /// <summary>
        /// Recomputes the status of every row in both grids; it changes no ids or names.
        /// </summary>
        private void RefreshStatuses()
        {
            foreach (var r in _insertion)
            {
                r.RefreshStatus(_doc);
            }
            foreach (var r in _tags)
            {
                r.RefreshStatus(_doc);
            }
        }

        /// <summary>
        /// Creates an empty profile, appends it to the root and makes it the one being edited.
        /// </summary>
        private void AddProfile_OnClick(object sender, RoutedEventArgs e)
        {
            // Saves the typed name into the profile being left before _profile is switched.
            CommitName();
            var p = new OpeningsProfile { Name = "Новая" };
            _root.Profiles.Add(p);
            _profile = p;
            ProfileNameBox.Text = p.Name;
            LoadDimensionTypes();
            ReloadGrids();
        }

        /// <summary>
        /// Makes a deep copy of the current profile under a fresh Id and edits the copy.
        /// </summary>
        private void CopyProfile_OnClick(object sender, RoutedEventArgs e)
        {
            CommitName();
            // The name is committed first, so the copy's base name is the one in the text box.
            var copy = CloneProfile(_profile);
            // Format "N" gives 32 hex digits without hyphens, the same form the import merge uses.
            copy.Id = Guid.NewGuid().ToString("N");
            // A null name becomes "Профиль", so the copy is named "Профиль (копия)".
            copy.Name = (_profile.Name ?? "Профиль") + " (копия)";
            _root.Profiles.Add(copy);
            _profile = copy;
            ProfileNameBox.Text = copy.Name;
            LoadDimensionTypes();
            ReloadGrids();
        }

        /// <summary>
        /// Removes the current profile; at least one profile must remain.
        /// </summary>
        private void DeleteProfile_OnClick(object sender, RoutedEventArgs e)
        {
            // With one profile left the delete is refused with a message and nothing changes.
            if (_root.Profiles.Count <= 1)
            {
                MessageBox.Show(this, "Нельзя удалить последнюю конфигурацию.", "ZALLAVEL");
                return;
            }

            _root.Profiles.Remove(_profile);
            // After the removal the first remaining profile becomes both the edited and the active
            // profile.
            _profile = _root.Profiles[0];
            _root.ActiveProfileId = _profile.Id;
            ProfileNameBox.Text = _profile.Name;
            LoadDimensionTypes();
            ReloadGrids();
        }

        /// <summary>
        /// Writes the whole root, every profile, to a JSON file chosen by the user.
        /// </summary>
        private void ExportJson_OnClick(object sender, RoutedEventArgs e)
        {
            // The current profile's grid edits, name and dimension type are committed first, so
            // the file matches what is on screen.
            CommitCurrentProfileMappings();
            var dlg = new SaveFileDialog
            {
                Filter = "JSON (*.json)|*.json",
                FileName = "openings-config.json",
                Title = "Экспорт конфигураций отверстий"
            };
            // ShowDialog returns a nullable bool; anything but true, including a closed dialog,
            // cancels.
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // File.Create overwrites an existing file; any error from writing or serialising
                // is shown in a message box.
                using (var fs = File.Create(dlg.FileName))
                {
                    new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(OpeningsConfigRoot))
                        .WriteObject(fs, _root);
                }
                MessageBox.Show(this, "Конфигурации экспортированы.", "ZALLAVEL");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ошибка экспорта: " + ex.Message, "ZALLAVEL");
            }
        }

        /// <summary>
        /// Reads a root from a JSON file and either replaces all profiles with its profiles or
        /// appends them.
        /// </summary>
        private void ImportJson_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "JSON (*.json)|*.json",
                Title = "Импорт конфигураций отверстий"
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // The "as" cast makes a JSON that does not deserialise to a root give null instead
                // of throwing.
                OpeningsConfigRoot imported;
                using (var fs = File.OpenRead(dlg.FileName))
                {
                    imported = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(OpeningsConfigRoot))
                        .ReadObject(fs) as OpeningsConfigRoot;
                }

                // A null root, a null list and an empty list are all refused the same way, before
                // any profile is touched.
                if (imported?.Profiles == null || imported.Profiles.Count == 0)
                {
                    MessageBox.Show(this, "В файле нет профилей.", "ZALLAVEL");
                    return;
                }

                // Yes replaces, No appends, Cancel leaves the configuration as it was.
                var replace = MessageBox.Show(
                    this,
                    "Заменить все текущие конфигурации импортированными?\n\nДа — заменить\nНет — добавить к существующим",
                    "ZALLAVEL",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                if (replace == MessageBoxResult.Cancel)
                {
                    return;
                }

                // Replace mode keeps the file's ids and active profile id unchanged.
                if (replace == MessageBoxResult.Yes)
                {
                    _root.Profiles.Clear();
                    _root.Profiles.AddRange(imported.Profiles);
                    _root.ActiveProfileId = imported.ActiveProfileId;
                }
                else
                {
                    // Append mode keeps the current active profile id and adds each imported
                    // profile after the existing ones.
                    foreach (var p in imported.Profiles)
                    {
                        // Every appended profile gets a new Id, so none can share an Id with a
                        // profile already present.
                        p.Id = Guid.NewGuid().ToString("N");
                        // Names are compared ignoring case against every profile in the root,
                        // including ones appended earlier in this loop; a clash appends "
                        // (импорт)" once.
                        if (_root.Profiles.Any(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            p.Name += " (импорт)";
                        }
                        _root.Profiles.Add(p);
                    }
                }

                // The edited profile becomes whatever the root reports as active after the import.
                _profile = _root.GetActiveProfile();
                ProfileNameBox.Text = _profile.Name;
                LoadDimensionTypes();
                ReloadGrids();
                // This window writes nothing to disk on import; the message tells the user to
                // press Save.
                MessageBox.Show(this, "Импорт выполнен. Нажмите «Сохранить», чтобы записать в профиль пользователя.", "ZALLAVEL");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ошибка импорта: " + ex.Message, "ZALLAVEL");
            }
        }

        /// <summary>
        /// Adds an insertion row in two picks: an assignment type from a loaded link, then a host
        /// Generic Model opening type; cancelling either pick adds nothing.
        /// </summary>
        private void AddInsertion_OnClick(object sender, RoutedEventArgs e)
        {
            var src = PickLinkedAssignmentSymbol("Выберите тип задания из связанного файла");
            if (src == null)
            {
                return;
            }
            // The target list comes only from families of the host document in the Generic Model
            // category.
            var dst = PickHostSymbol("Выберите тип отверстия в текущей модели", BuiltInCategory.OST_GenericModel);
            if (dst == null)
            {
                return;
            }

            _insertion.Add(new InsertionMappingRow(new OpeningTypeMapping
            {
                SourceSymbolUniqueId = src.UniqueId,
                SourceFamilyName = src.Family?.Name ?? string.Empty,
                SourceTypeName = src.Name,
                TargetSymbolUniqueId = dst.UniqueId,
                TargetFamilyName = dst.Family?.Name ?? string.Empty,
                TargetTypeName = dst.Name
            }));
            // Only the new row, which is the last one, gets its status computed.
            _insertion[_insertion.Count - 1].RefreshStatus(_doc);
        }

        /// <summary>
        /// Removing a row only affects the grid; the profile changes at the next commit.
        /// </summary>
        private void RemoveInsertion_OnClick(object sender, RoutedEventArgs e)
        {
            if (InsertionGrid.SelectedItem is InsertionMappingRow row)
            {
                _insertion.Remove(row);
            }
        }

        /// <summary>
        /// Replaces only the source side of the selected row; the target side is left as it was.
        /// </summary>
        private void RebindInsertionSource_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(InsertionGrid.SelectedItem is InsertionMappingRow row))
            {
                MessageBox.Show(this, "Выберите строку сопоставления.", "ZALLAVEL");
                return;
            }
            var src = PickLinkedAssignmentSymbol("Перепривязка: тип задания из связанного файла");
            if (src == null)
            {
                return;
            }
            // The row stores the link symbol's UniqueId together with its family and type names.
            row.SourceSymbolUniqueId = src.UniqueId;
            row.SourceFamilyName = src.Family?.Name ?? string.Empty;
            row.SourceTypeName = src.Name;
            row.RefreshStatus(_doc);
        }

        /// <summary>
        /// Replaces only the target side of the selected row with a host Generic Model type.
        /// </summary>
        private void RebindInsertionTarget_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(InsertionGrid.SelectedItem is InsertionMappingRow row))
            {
                MessageBox.Show(this, "Выберите строку сопоставления.", "ZALLAVEL");
                return;
            }
            var dst = PickHostSymbol("Перепривязка: тип отверстия", BuiltInCategory.OST_GenericModel);
            if (dst == null)
            {
                return;
            }
            row.TargetSymbolUniqueId = dst.UniqueId;
            row.TargetFamilyName = dst.Family?.Name ?? string.Empty;
            row.TargetTypeName = dst.Name;
            row.RefreshStatus(_doc);
        }

        /// <summary>
        /// Adds a tag row: first the host opening type, then the tag type; cancelling either pick
        /// adds nothing.
        /// </summary>
        private void AddTag_OnClick(object sender, RoutedEventArgs e)
        {
            var open = PickHostSymbol("Выберите тип отверстия (Generic Model)", BuiltInCategory.OST_GenericModel);
            if (open == null)
            {
                return;
            }
            // Tag candidates come from the host document only, through the category test in
            // PickTagSymbol.
            var tag = PickTagSymbol("Выберите тип марки отверстия");
            if (tag == null)
            {
                return;
            }

            _tags.Add(new TagMappingRow(new OpeningTagMapping
            {
                OpeningSymbolUniqueId = open.UniqueId,
                OpeningFamilyName = open.Family?.Name ?? string.Empty,
                OpeningTypeName = open.Name,
                TagSymbolUniqueId = tag.UniqueId,
                TagFamilyName = tag.Family?.Name ?? string.Empty,
                TagTypeName = tag.Name
            }));
            // Only the new row, which is the last one, gets its status computed.
            _tags[_tags.Count - 1].RefreshStatus(_doc);
        }

        /// <summary>
        /// Removing a row only affects the grid; the profile changes at the next commit.
        /// </summary>
        private void RemoveTag_OnClick(object sender, RoutedEventArgs e)
        {
            if (TagGrid.SelectedItem is TagMappingRow row)
            {
                _tags.Remove(row);
            }
        }

        /// <summary>
        /// Replaces only the opening side of the selected tag row.
        /// </summary>
        private void RebindTagOpening_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(TagGrid.SelectedItem is TagMappingRow row))
            {
                MessageBox.Show(this, "Выберите строку сопоставления.", "ZALLAVEL");
                return;
            }
            var sym = PickHostSymbol("Перепривязка: тип отверстия", BuiltInCategory.OST_GenericModel);
            if (sym == null)
            {
                return;
            }
            row.OpeningSymbolUniqueId = sym.UniqueId;
            row.OpeningFamilyName = sym.Family?.Name ?? string.Empty;
            row.OpeningTypeName = sym.Name;
            row.RefreshStatus(_doc);
        }

        /// <summary>
        /// Replaces only the tag side of the selected tag row.
        /// </summary>
        private void RebindTagSymbol_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(TagGrid.SelectedItem is TagMappingRow row))
            {
                MessageBox.Show(this, "Выберите строку сопоставления.", "ZALLAVEL");
                return;
            }
            var sym = PickTagSymbol("Перепривязка: тип марки");
            if (sym == null)
            {
                return;
            }
            row.TagSymbolUniqueId = sym.UniqueId;
            row.TagFamilyName = sym.Family?.Name ?? string.Empty;
            row.TagTypeName = sym.Name;
            row.RefreshStatus(_doc);
        }

        /// <summary>
        /// Commits the edited profile, makes it the active one and closes with DialogResult true;
        /// writing the root anywhere is left to the caller.
        /// </summary>
        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            CommitCurrentProfileMappings();
            // The profile shown when Save is pressed is the one made active, whatever was active
            // before.
            _root.ActiveProfileId = _profile.Id;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Copies the trimmed text box value into the profile; a blank or whitespace box keeps the
        /// old name.
        /// </summary>
        private void CommitName()
        {
            if (_profile == null)
            {
                return;
            }
            _profile.Name = string.IsNullOrWhiteSpace(ProfileNameBox.Text) ? _profile.Name : ProfileNameBox.Text.Trim();
        }

        /// <summary>
        /// Moves everything shown on screen into _profile: name, healed rows and dimension type.
        /// </summary>
        private void CommitCurrentProfileMappings()
        {
            CommitName();
            // Rows are healed before they are copied, so the stored ids and names are the ones the
            // resolver found in the document.
            HealAndCommitRows();

            // Repeats the selection handler's write so the profile matches the combo even if no
            // selection change was raised.
            var sel = DimensionTypeCombo.SelectedItem as DimensionTypeOption;
            if (sel != null)
            {
                if (sel.Type == null)
                {
                    _profile.DimensionTypeUniqueId = string.Empty;
                    _profile.DimensionTypeName = string.Empty;
                }
                else
                {
                    _profile.DimensionTypeUniqueId = sel.Type.UniqueId;
                    _profile.DimensionTypeName = sel.Type.Name;
                }
            }

            // The lists are replaced by new ones built from the rows in grid order, so removed
            // rows vanish from the profile here.
            _profile.InsertionMappings = _insertion.Select(r => r.ToMapping()).ToList();
            _profile.TagMappings = _tags.Select(r => r.ToMapping()).ToList();
        }

        /// <summary>
        /// Heals every row of both grids against the host document.
        /// </summary>
        private void HealAndCommitRows()
        {
            foreach (var r in _insertion)
            {
                r.Heal(_doc);
            }
            foreach (var r in _tags)
            {
                r.Heal(_doc);
            }
        }

        /// <summary>
        /// Offers every type of every host family in the given category and returns the picked
        /// symbol, or null if the picker is cancelled or finds nothing.
        /// </summary>
        private FamilySymbol PickHostSymbol(string title, BuiltInCategory category)
        {
            var options = new List<SymbolOption>();
            foreach (var sym in CollectCategorySymbols(_doc, category))
            {
                options.Add(SymbolOption.Host(sym));
            }
            return ShowPicker(title, options);
        }

        /// <summary>
        /// Типы generic-семейств из загруженных связей.
        /// Опции размечены именем источника.
        /// </summary>
        private FamilySymbol PickLinkedAssignmentSymbol(string title)
        {
            // Options from all loaded links go into one list, each labelled with its short link
            // name.
            var options = new List<SymbolOption>();
            // Links are sorted by short name, which orders the options and the link filter
            // entries.
            var links = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .OrderBy(l => ShortLinkName(l.Name))
                .ToList();

            // Counts links whose document is available; unloaded links return null from
            // GetLinkDocument and are skipped.
            int loadedLinks = 0;
            foreach (var link in links)
            {
                var ld = link.GetLinkDocument();
                if (ld == null)
                {
                    continue;
                }
                loadedLinks++;
                string linkName = ShortLinkName(link.Name);
                foreach (var sym in CollectAllGenericModelSymbols(ld))
                {
                    options.Add(SymbolOption.Linked(sym, linkName));
                }
            }

            // The three checks run after the collection and give different messages for no links,
            // no loaded links and no matching types.
            if (links.Count == 0)
            {
                MessageBox.Show(this, "В проекте нет связанных файлов.", "ZALLAVEL");
                return null;
            }

            if (loadedLinks == 0)
            {
                MessageBox.Show(this, "Нет загруженных связанных файлов.\nЗагрузите связь и повторите выбор типа задания.", "ZALLAVEL");
                return null;
            }

            if (options.Count == 0)
            {
                MessageBox.Show(this, "В загруженных связях не найдено типоразмеров Generic Model.\nПроверьте, что в связи есть семейства заданий на отверстия.", "ZALLAVEL");
                return null;
            }

            // Only this picker shows the link filter combo.
            return ShowPicker(title, options, showLinkFilter: true);
        }

        /// <summary>
        /// Types of families whose own category is the given built-in category; families without a
        /// category are excluded.
        /// </summary>
        private static IEnumerable<FamilySymbol> CollectCategorySymbols(Document doc, BuiltInCategory category)
        {
            return CollectFamilySymbols(doc, f => f.FamilyCategory != null && f.FamilyCategory.BuiltInCategory == category);
        }

        /// <summary>
        /// Generic Model families, accepted either by built-in category or, as a fallback, by
        /// category name.
        /// </summary>
        private static IEnumerable<FamilySymbol> CollectAllGenericModelSymbols(Document doc)
        {
            // Обрабатываем только категорию «Обобщенная модель».
            return CollectFamilySymbols(doc, family =>
            {
                var cat = family.FamilyCategory;
                if (cat == null)
                {
                    return false;
                }
                if (cat.BuiltInCategory == BuiltInCategory.OST_GenericModel)
                {
                    return true;
                }
                // локализованные версии названия категории
                string n = cat.Name ?? string.Empty;
                // The name test is case-insensitive and matches a part of the name, so any
                // category whose name contains "обобщ" or "generic" passes as well.
                return n.IndexOf("обобщ", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("generic", StringComparison.OrdinalIgnoreCase) >= 0;
            });
        }

        /// <summary>
        /// Gathers all symbol ids of each family that passes the filter; a null document gives an
        /// empty list.
        /// </summary>
        private static IEnumerable<FamilySymbol> CollectFamilySymbols(Document doc, Func<Family, bool> familyFilter)
        {
            var list = new List<FamilySymbol>();
            if (doc == null)
            {
                return list;
            }

            foreach (var family in new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(familyFilter)
                .OrderBy(f => f.Name))
            {
                foreach (ElementId sid in family.GetFamilySymbolIds())
                {
                    // Ids that do not resolve to a FamilySymbol are skipped.
                    if (doc.GetElement(sid) is FamilySymbol sym)
                    {
                        list.Add(sym);
                    }
                }
            }

            // The final sort by family name, then type name, decides the order the picker shows.
            return list.OrderBy(s => s.Family?.Name ?? string.Empty).ThenBy(s => s.Name).ToList();
        }

        /// <summary>
        /// Shortens a link instance name to its text before the first " : ", e.g. "House.rvt : 2 :
        /// Location" gives "House.rvt"; a null or blank name gives "Link".
        /// </summary>
        private static string ShortLinkName(string linkInstanceName)
        {
            if (string.IsNullOrWhiteSpace(linkInstanceName))
            {
                return "Link";
            }
            // "Имя : Категория : Тип RVT" -> "Имя"
            string s = linkInstanceName.Trim();
            // The separator is matched ordinally with spaces on both sides; without one the whole
            // trimmed name is kept.
            int idx = s.IndexOf(" : ", StringComparison.Ordinal);
            if (idx > 0)
            {
                s = s.Substring(0, idx).Trim();
            }
            return s;
        }

        /// <summary>
        /// Offers host symbols whose category looks like a tag category and returns the pick, or
        /// null.
        /// </summary>
        private FamilySymbol PickTagSymbol(string title)
        {
            var options = new List<SymbolOption>();
            // Unlike the host and link pickers, this one filters symbols directly by their own
            // category rather than by family.
            var candidates = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(s =>
                {
                    var cat = s.Category;
                    if (cat == null)
                    {
                        return false;
                    }
                    string n = cat.Name ?? string.Empty;
                    // A symbol passes if its category name contains "мар" or "tag" ignoring case,
                    // or its category is multi-category tags or keynote tags.
                    return n.IndexOf("мар", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("tag", StringComparison.OrdinalIgnoreCase) >= 0
                        || cat.BuiltInCategory == BuiltInCategory.OST_MultiCategoryTags
                        || cat.BuiltInCategory == BuiltInCategory.OST_KeynoteTags;
                })
                .OrderBy(s => s.Family?.Name)
                .ThenBy(s => s.Name);

            foreach (var sym in candidates)
            {
                options.Add(SymbolOption.Host(sym));
            }
            return ShowPicker(title, options);
        }

        /// <summary>Элемент списка с заранее сформированной подписью.</summary>
        private sealed class SymbolOptionView
        {
            /// <summary>
            /// Pairs an option with the text chosen for the current filter; the ListBox shows that
            /// text through ToString.
            /// </summary>
            public SymbolOptionView(SymbolOption option, string display)
            {
                Option = option;
                Display = display;
            }

            public SymbolOption Option { get; }

            public string Display { get; }

            public override string ToString() => Display;
        }

        /// <summary>
        /// One picker choice: the symbol, the link it came from (null for host symbols) and two
        /// ready display texts.
        /// </summary>
        private sealed class SymbolOption
        {
            private SymbolOption(FamilySymbol symbol, string linkName, string displayShort, string displayWithLink)
            {
                Symbol = symbol;
                LinkName = linkName;
                DisplayShort = displayShort;
                DisplayWithLink = displayWithLink;
            }

            /// <summary>
            /// For host symbols both display texts are the same and LinkName is null, so the link
            /// filter never lists them.
            /// </summary>
            public static SymbolOption Host(FamilySymbol symbol)
            {
                string text = FormatSymbol(symbol);
                return new SymbolOption(symbol, null, text, text);
            }

            /// <summary>
            /// The link version prefixes the name, e.g. "Box : 200x300" from link "House.rvt"
            /// becomes "[House.rvt] Box : 200x300".
            /// </summary>
            public static SymbolOption Linked(FamilySymbol symbol, string linkName)
            {
                string text = FormatSymbol(symbol);
                return new SymbolOption(symbol, linkName, text, "[" + linkName + "] " + text);
            }

            /// <summary>
            /// Builds "Family : Type", plus two spaces and the size key in brackets when
            /// OpeningGeometryHelper gives one, e.g. "Box : 200x300  [K]"; a missing family shows
            /// as "?".
            /// </summary>
            private static string FormatSymbol(FamilySymbol symbol)
            {
                string size = string.Empty;
                if (OpeningGeometryHelper.TryGetSizeKey(symbol, out string inch, out _))
                {
                    size = "  [" + inch + "]";
                }
                return (symbol.Family?.Name ?? "?") + " : " + symbol.Name + size;
            }

            public FamilySymbol Symbol { get; }

            public string LinkName { get; }

            /// <summary>Подпись без префикса [Связь] (выбран конкретный линк).</summary>
            public string DisplayShort { get; }

            /// <summary>Подпись с префиксом [Связь].</summary>
            public string DisplayWithLink { get; }

            /// <summary>
            /// Display always returns the prefixed text, for host and linked options alike.
            /// </summary>
            public string Display => DisplayWithLink;
        }

        /// <summary>
        /// Shows a modal list of the options with live search and an optional link filter; returns
        /// the picked symbol, or null when the list is empty or the dialog is not confirmed.
        /// </summary>
        private FamilySymbol ShowPicker(string title, List<SymbolOption> options, bool showLinkFilter = false)
        {
            // An empty option list shows a message and no window.
            if (options.Count == 0)
            {
                MessageBox.Show(this, "Подходящие типы не найдены.", "ZALLAVEL");
                return null;
            }

            // The dialog is owned by this window and centred on it.
            var dlg = new Window
            {
                Title = title,
                Width = 640,
                Height = 520,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // The order in which children are added below matters: the button docks bottom, the
            // top panel docks top, and the list, added last, fills the rest.
            var root = new DockPanel { Margin = new Thickness(10) };
            var topPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(topPanel, Dock.Top);

            // Stays null when there is no link filter, which RefreshList uses to tell the two
            // modes apart.
            ComboBox linkCombo = null;
            if (showLinkFilter)
            {
                var linkRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                linkRow.Children.Add(new TextBlock
                {
                    Text = "Связь:",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    FontWeight = FontWeights.SemiBold
                });
                linkCombo = new ComboBox { MinWidth = 280 };
                // Index 0 means all links; the rest are the distinct non-empty link names, sorted.
                linkCombo.Items.Add("(все загруженные связи)");
                foreach (string ln in options
                             .Select(o => o.LinkName)
                             .Where(n => !string.IsNullOrEmpty(n))
                             .Distinct()
                             .OrderBy(n => n))
                {
                    linkCombo.Items.Add(ln);
                }
                linkCombo.SelectedIndex = 0;
                linkRow.Children.Add(linkCombo);
                topPanel.Children.Add(linkRow);
            }

            var searchBox = new TextBox { Margin = new Thickness(0, 0, 0, 4) };
            topPanel.Children.Add(new TextBlock { Text = "Поиск:", Margin = new Thickness(0, 0, 0, 2) });
            topPanel.Children.Add(searchBox);

            // Shows how many options pass the current filters.
            var countLabel = new TextBlock { Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 0) };
            topPanel.Children.Add(countLabel);

            var list = new ListBox();
            // A double click confirms without setting chosen; the fallback in the final return
            // reads the selection instead.
            list.MouseDoubleClick += (_, __) =>
            {
                if (list.SelectedItem != null)
                {
                    dlg.DialogResult = true;
                }
            };

            // Rebuilds the list from all options on every filter or search change.
            void RefreshList()
            {
                // A real link name only when an entry after index 0 is selected; otherwise null.
                string linkFilter = linkCombo != null && linkCombo.SelectedIndex > 0
                    ? linkCombo.SelectedItem as string
                    : null;
                string q = (searchBox.Text ?? string.Empty).Trim();
                // True only in the link picker while "all links" is selected, so texts then carry
                // the [link] prefix to tell links apart.
                bool onlyLinked = showLinkFilter && string.IsNullOrEmpty(linkFilter);

                list.Items.Clear();
                foreach (var opt in options)
                {
                    // With a link selected, options from other links are dropped, ignoring case.
                    if (!string.IsNullOrEmpty(linkFilter)
                        && !string.Equals(opt.LinkName, linkFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // With a single link chosen the shorter text is shown, since the prefix would
                    // be the same on every line.
                    string text = onlyLinked ? opt.DisplayWithLink : opt.DisplayShort;
                    // The search matches, ignoring case, either the shown text or the prefixed
                    // text, so a link name can be searched even while the prefix is hidden.
                    if (q.Length > 0
                        && (text?.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) < 0
                        && (opt.DisplayWithLink?.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                    {
                        continue;
                    }
                    // The view carries the option, so the pick does not depend on the shown text.
                    list.Items.Add(new SymbolOptionView(opt, text));
                }
                countLabel.Text = "Типоразмеров: " + list.Items.Count;
            }

            if (linkCombo != null)
            {
                linkCombo.SelectionChanged += (_, __) => RefreshList();
            }
            searchBox.TextChanged += (_, __) => RefreshList();
            // Fills the list once before the dialog opens.
            RefreshList();

            // IsDefault lets Enter trigger this button.
            var ok = new Button
            {
                Content = "Выбрать",
                Width = 110,
                Margin = new Thickness(0, 8, 0, 0),
                IsDefault = true,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            FamilySymbol chosen = null;
            // With nothing selected the click does nothing and the dialog stays open.
            ok.Click += (_, __) =>
            {
                if (list.SelectedItem is SymbolOptionView view)
                {
                    chosen = view.Option.Symbol;
                    dlg.DialogResult = true;
                }
            };
            DockPanel.SetDock(ok, Dock.Bottom);

            root.Children.Add(ok);
            root.Children.Add(topPanel);
            root.Children.Add(list);
            dlg.Content = root;

            // A window closed without a confirmed result counts as a cancel.
            if (dlg.ShowDialog() != true)
            {
                return null;
            }
            // Covers the double-click path, where chosen was never set.
            return chosen ?? (list.SelectedItem as SymbolOptionView)?.Option.Symbol;
        }

        /// <summary>
        /// Field-by-field copy of an insertion mapping, so rows never share the profile's objects.
        /// </summary>
        private static OpeningTypeMapping CloneInsertion(OpeningTypeMapping m)
        {
            return new OpeningTypeMapping
            {
                SourceSymbolUniqueId = m.SourceSymbolUniqueId,
                SourceFamilyName = m.SourceFamilyName,
                SourceTypeName = m.SourceTypeName,
                TargetSymbolUniqueId = m.TargetSymbolUniqueId,
                TargetFamilyName = m.TargetFamilyName,
                TargetTypeName = m.TargetTypeName
            };
        }

        /// <summary>
        /// Field-by-field copy of a tag mapping, for the same reason.
        /// </summary>
        private static OpeningTagMapping CloneTag(OpeningTagMapping m)
        {
            return new OpeningTagMapping
            {
                OpeningSymbolUniqueId = m.OpeningSymbolUniqueId,
                OpeningFamilyName = m.OpeningFamilyName,
                OpeningTypeName = m.OpeningTypeName,
                TagSymbolUniqueId = m.TagSymbolUniqueId,
                TagFamilyName = m.TagFamilyName,
                TagTypeName = m.TagTypeName
            };
        }

        /// <summary>Копия профиля через сериализацию.</summary>
        private static OpeningsProfile CloneProfile(OpeningsProfile source)
        {
            // A null source gives a new empty profile instead of throwing.
            if (source == null)
            {
                return new OpeningsProfile();
            }
            // A JSON round trip gives a copy that shares no objects with the source, mapping lists
            // included.
            using (var ms = new System.IO.MemoryStream())
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(OpeningsProfile));
                ser.WriteObject(ms, source);
                ms.Position = 0;
                // A failed read yields a new empty profile rather than null.
                return ser.ReadObject(ms) as OpeningsProfile ?? new OpeningsProfile();
            }
        }

        /// <summary>
        /// Combo entry for a dimension type; a null Type is the default entry.
        /// </summary>
        private sealed class DimensionTypeOption
        {
            public DimensionTypeOption(DimensionType type, string display)
            {
                Type = type;
                Display = display;
            }

            public DimensionType Type { get; }

            public string Display { get; }
        }

        /// <summary>
        /// Editable insertion row; only Status raises change notifications, the other properties
        /// are plain auto-properties.
        /// </summary>
        private sealed class InsertionMappingRow : INotifyPropertyChanged
        {
            public InsertionMappingRow(OpeningTypeMapping mapping)
            {
                SourceSymbolUniqueId = mapping.SourceSymbolUniqueId;
                SourceFamilyName = mapping.SourceFamilyName;
                SourceTypeName = mapping.SourceTypeName;
                TargetSymbolUniqueId = mapping.TargetSymbolUniqueId;
                TargetFamilyName = mapping.TargetFamilyName;
                TargetTypeName = mapping.TargetTypeName;
            }

            public string SourceSymbolUniqueId { get; set; }
            public string SourceFamilyName { get; set; }
            public string SourceTypeName { get; set; }
            public string TargetSymbolUniqueId { get; set; }
            public string TargetFamilyName { get; set; }
            public string TargetTypeName { get; set; }

            /// <summary>
            /// "—" marks a status that has not been computed yet.
            /// </summary>
            private string _status = "—";
            /// <summary>
            /// The setter raises PropertyChanged only when the value really changes.
            /// </summary>
            public string Status
            {
                get => _status;
                private set
                {
                    if (_status != value)
                    {
                        _status = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Combines the statuses of both sides: "ОК" only when both are "ОК", "Не найден" when
            /// either is "Не найден", and "По имени" for every other combination.
            /// </summary>
            public void RefreshStatus(Document doc)
            {
                // The source and target checks differ only in their last argument, true for the
                // source and false for the target, matching the calls in Heal.
                string sourceStatus = OpeningMappingResolver.StatusFor(doc, SourceSymbolUniqueId, SourceFamilyName, SourceTypeName, BuiltInCategory.OST_GenericModel, true);
                string targetStatus = OpeningMappingResolver.StatusFor(doc, TargetSymbolUniqueId, TargetFamilyName, TargetTypeName, BuiltInCategory.OST_GenericModel, false);
                if (sourceStatus == "ОК" && targetStatus == "ОК")
                {
                    Status = "ОК";
                }
                else if (sourceStatus == "Не найден" || targetStatus == "Не найден")
                {
                    Status = "Не найден";
                }
                else
                {
                    Status = "По имени";
                }
            }

            /// <summary>
            /// Re-resolves both sides through OpeningMappingResolver; a side whose symbol is found
            /// takes that symbol's current UniqueId and names, a side not found keeps its stored
            /// values.
            /// </summary>
            public void Heal(Document doc)
            {
                var sourceSymbol = OpeningMappingResolver.ResolveSymbol(doc, SourceSymbolUniqueId, SourceFamilyName, SourceTypeName, BuiltInCategory.OST_GenericModel, true, out _);
                if (sourceSymbol != null)
                {
                    SourceSymbolUniqueId = sourceSymbol.UniqueId;
                    // If the found symbol has no family, the stored family name is kept.
                    SourceFamilyName = sourceSymbol.Family?.Name ?? SourceFamilyName;
                    SourceTypeName = sourceSymbol.Name;
                }
                var targetSymbol = OpeningMappingResolver.ResolveSymbol(doc, TargetSymbolUniqueId, TargetFamilyName, TargetTypeName, BuiltInCategory.OST_GenericModel, false, out _);
                if (targetSymbol != null)
                {
                    TargetSymbolUniqueId = targetSymbol.UniqueId;
                    TargetFamilyName = targetSymbol.Family?.Name ?? TargetFamilyName;
                    TargetTypeName = targetSymbol.Name;
                }
                // The status is recomputed after healing, so it reflects the updated ids.
                RefreshStatus(doc);
            }

            /// <summary>
            /// Produces a new mapping with the row's current values; commit uses this to rebuild
            /// the profile's list.
            /// </summary>
            public OpeningTypeMapping ToMapping()
            {
                return new OpeningTypeMapping
                {
                    SourceSymbolUniqueId = SourceSymbolUniqueId,
                    SourceFamilyName = SourceFamilyName,
                    SourceTypeName = SourceTypeName,
                    TargetSymbolUniqueId = TargetSymbolUniqueId,
                    TargetFamilyName = TargetFamilyName,
                    TargetTypeName = TargetTypeName
                };
            }
        }

        /// <summary>
        /// Editable tag row, built the same way as the insertion row, with an opening side and a
        /// tag side.
        /// </summary>
        private sealed class TagMappingRow : INotifyPropertyChanged
        {
            public TagMappingRow(OpeningTagMapping mapping)
            {
                OpeningSymbolUniqueId = mapping.OpeningSymbolUniqueId;
                OpeningFamilyName = mapping.OpeningFamilyName;
                OpeningTypeName = mapping.OpeningTypeName;
                TagSymbolUniqueId = mapping.TagSymbolUniqueId;
                TagFamilyName = mapping.TagFamilyName;
                TagTypeName = mapping.TagTypeName;
            }

            public string OpeningSymbolUniqueId { get; set; }
            public string OpeningFamilyName { get; set; }
            public string OpeningTypeName { get; set; }
            public string TagSymbolUniqueId { get; set; }
            public string TagFamilyName { get; set; }
            public string TagTypeName { get; set; }

            /// <summary>
            /// "—" marks a status that has not been computed yet.
            /// </summary>
            private string _status = "—";
            public string Status
            {
                get => _status;
                private set
                {
                    if (_status != value)
                    {
                        _status = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Same combining rule as the insertion row: both "ОК" gives "ОК", either "Не найден"
            /// wins next, anything else gives "По имени".
            /// </summary>
            public void RefreshStatus(Document doc)
            {
                string openingStatus = OpeningMappingResolver.StatusFor(doc, OpeningSymbolUniqueId, OpeningFamilyName, OpeningTypeName, BuiltInCategory.OST_GenericModel, false);
                // The tag side passes no category, so it is not tied to Generic Model.
                string tagStatus = OpeningMappingResolver.StatusFor(doc, TagSymbolUniqueId, TagFamilyName, TagTypeName, null, false);
                if (openingStatus == "ОК" && tagStatus == "ОК")
                {
                    Status = "ОК";
                }
                else if (openingStatus == "Не найден" || tagStatus == "Не найден")
                {
                    Status = "Не найден";
                }
                else
                {
                    Status = "По имени";
                }
            }

            /// <summary>
            /// Re-resolves both sides; only a side whose symbol is found is rewritten, then the
            /// status is recomputed.
            /// </summary>
            public void Heal(Document doc)
            {
                var openingSymbol = OpeningMappingResolver.ResolveSymbol(doc, OpeningSymbolUniqueId, OpeningFamilyName, OpeningTypeName, BuiltInCategory.OST_GenericModel, false, out _);
                if (openingSymbol != null)
                {
                    OpeningSymbolUniqueId = openingSymbol.UniqueId;
                    OpeningFamilyName = openingSymbol.Family?.Name ?? OpeningFamilyName;
                    OpeningTypeName = openingSymbol.Name;
                }
                // The tag is resolved without a category, as in RefreshStatus.
                var tagSymbol = OpeningMappingResolver.ResolveSymbol(doc, TagSymbolUniqueId, TagFamilyName, TagTypeName, null, false, out _);
                if (tagSymbol != null)
                {
                    TagSymbolUniqueId = tagSymbol.UniqueId;
                    TagFamilyName = tagSymbol.Family?.Name ?? TagFamilyName;
                    TagTypeName = tagSymbol.Name;
                }
                RefreshStatus(doc);
            }

            /// <summary>
            /// Produces a new tag mapping with the row's current values for the commit.
            /// </summary>
            public OpeningTagMapping ToMapping()
            {
                return new OpeningTagMapping
                {
                    OpeningSymbolUniqueId = OpeningSymbolUniqueId,
                    OpeningFamilyName = OpeningFamilyName,
                    OpeningTypeName = OpeningTypeName,
                    TagSymbolUniqueId = TagSymbolUniqueId,
                    TagFamilyName = TagFamilyName,
                    TagTypeName = TagTypeName
                };
            }
        }
    }
}
