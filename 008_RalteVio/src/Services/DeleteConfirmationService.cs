/*
 * Guards deletions in the Revit UI with a confirmation dialog, using two paths. On each Idling
 * event it keeps the current UIApplication, registers BeforeExecuted bindings on delete commands
 * once, and snapshots the current selection into the static sets. A bound delete command then asks
 * before it runs and can cancel it. Deletions that arrive only as DocumentChanged events are
 * checked afterwards against that snapshot, and a refusal posts Undo. Static flags keep the two
 * paths from prompting twice or reacting to their own undo; Start must run first, and Stop
 * detaches handlers and clears all state.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RalteVio.Model;
using RalteVio.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteVio.Services
{
    /// <summary>
    /// All state is static and shared by both event paths; only Start and Stop take the Gate lock,
    /// while the event handlers read and write fields without it.
    /// </summary>
    public static class DeleteConfirmationService
    {
        /// <summary>
        /// Binding these commands only raises _suppressNonDeleteCommand, so the DocumentChanged
        /// that follows, which removes the group or assembly container, is not taken for a user
        /// deletion.
        /// </summary>
        private static readonly string[] NonDeleteCommandIds =
        {
            "ID_EDITGROUP_UNGROUP",
            "ID_ASSEMBLY_DISASSEMBLE"
        };

        /// <summary>
        /// Textual command ids bound to OnDeleteBeforeExecuted; the postable Delete command is
        /// bound separately in TryRegisterCommandBindings, and ids that cannot be looked up or
        /// bound are skipped silently.
        /// </summary>
        private static readonly string[] DeleteCommandIds =
        {
            "ID_BUTTON_DELETE",
            "ID_DELETE",
            "ID_EDIT_DELETE"
        };

        private static readonly object Gate = new object();
        /// <summary>
        /// Settings are reloaded from this store each time a delete is evaluated, so a changed
        /// setting applies to the next delete.
        /// </summary>
        private static readonly RevitUiSettingsStore Store = new RevitUiSettingsStore();

        /// <summary>
        /// _uiControlled holds the event subscriptions; _uiApp comes from the Idling sender and
        /// stays null until the first Idling, so bindings, the dialog owner handle and PostUndo all
        /// depend on that first event.
        /// </summary>
        private static UIControlledApplication _uiControlled;
        private static UIApplication _uiApp;
        private static bool _started;
        /// <summary>
        /// True while a dialog is shown; it blocks re-entrant prompts and keeps Idling from
        /// replacing the selection snapshot.
        /// </summary>
        private static bool _promptOpen;
        /// <summary>
        /// Stays true from PostUndo until the next Idling, so the undo's own changes are ignored by
        /// OnDocumentChanged.
        /// </summary>
        private static bool _undoPosted;
        private static bool _bindingsRegistered;
        private static bool _suppressNonDeleteCommand;
        /// <summary>
        /// Marks that the bound delete command already prompted, so the DocumentChanged from the
        /// same command is skipped; Idling clears it when no dialog is open.
        /// </summary>
        private static bool _handledDeleteCommand;
        /// <summary>
        /// Snapshot fields filled by CaptureSelectionSnapshot; _selectionBreakdown is the formatted
        /// per-category text, or null when nothing was counted.
        /// </summary>
        private static int _selectedCount;
        private static bool _selectionIsOnlyLinks;
        private static string _selectionBreakdown;
        private static readonly HashSet<ElementId> SelectedGroupOrAssemblyIds = new HashSet<ElementId>();
        private static readonly HashSet<ElementId> SelectedElementIds = new HashSet<ElementId>();
        /// <summary>
        /// Hold sheet-placed views of a protected type reached from the selection, plus the
        /// selected element id itself, such as a marker that owns the view.
        /// </summary>
        private static readonly HashSet<ElementId> SelectedSheetedFloorPlanIds = new HashSet<ElementId>();
        private static readonly HashSet<ElementId> SelectedSheetedSectionIds = new HashSet<ElementId>();
        private static readonly HashSet<ElementId> SelectedSheetedScheduleIds = new HashSet<ElementId>();
        /// <summary>
        /// Hold every sheet-placed view of each protected type in the active document, whatever the
        /// selection.
        /// </summary>
        private static readonly HashSet<ElementId> SheetedFloorPlanIds = new HashSet<ElementId>();
        private static readonly HashSet<ElementId> SheetedSectionIds = new HashSet<ElementId>();
        private static readonly HashSet<ElementId> SheetedScheduleIds = new HashSet<ElementId>();

        /// <summary>
        /// Ignores null and repeated calls. It subscribes to Idling and DocumentChanged and starts
        /// the three companion services; command bindings wait for the first Idling because they
        /// need a UIApplication.
        /// </summary>
        public static void Start(UIControlledApplication application)
        {
            if (application == null)
            {
                return;
            }

            lock (Gate)
            {
                if (_started)
                {
                    return;
                }

                _uiControlled = application;
                _uiControlled.Idling += OnIdling;
                _uiControlled.ControlledApplication.DocumentChanged += OnDocumentChanged;
                RelinquishAfterSyncService.Start(application);
                DuplicateLocalCopyService.Start(application);
                LocalBackupCleanupService.Start(application);
                _started = true;
            }
        }

        /// <summary>
        /// Does nothing unless Start succeeded. Bindings are removed before _uiApp is cleared
        /// because UnregisterCommandBindings needs it, and resetting _bindingsRegistered lets a
        /// later Start bind again on its first Idling.
        /// </summary>
        public static void Stop()
        {
            lock (Gate)
            {
                if (!_started || _uiControlled == null)
                {
                    return;
                }

                UnregisterCommandBindings();
                _uiControlled.Idling -= OnIdling;
                _uiControlled.ControlledApplication.DocumentChanged -= OnDocumentChanged;
                RelinquishAfterSyncService.Stop();
                DuplicateLocalCopyService.Stop();
                LocalBackupCleanupService.Stop();
                _uiControlled = null;
                _uiApp = null;
                _started = false;
                _bindingsRegistered = false;
                _suppressNonDeleteCommand = false;
                _handledDeleteCommand = false;
                ClearSelectionSnapshot();
            }
        }

        /// <summary>
        /// Runs between commands, so this is where per-command flags reset. While a dialog is open,
        /// _handledDeleteCommand and the snapshot are left alone so the pending decision still sees
        /// the selection it asked about. The snapshot taken here is what DocumentChanged later
        /// compares against, since deleted elements are gone from the selection by then.
        /// </summary>
        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            _uiApp = sender as UIApplication;
            _suppressNonDeleteCommand = false;
            if (!_promptOpen)
            {
                _handledDeleteCommand = false;
            }
            TryRegisterCommandBindings();
            if (!_promptOpen)
            {
                CaptureSelectionSnapshot();
            }
        }

        /// <summary>
        /// Registers at most once per Start. _bindingsRegistered is set even when some lookups or
        /// bindings fail, so failed commands are not retried on later Idling events.
        /// </summary>
        private static void TryRegisterCommandBindings()
        {
            if (_bindingsRegistered || _uiApp == null)
            {
                return;
            }

            foreach (string commandIdText in NonDeleteCommandIds)
            {
                BindBeforeExecuted(commandIdText, OnNonDeleteBeforeExecuted);
            }

            foreach (string commandIdText in DeleteCommandIds)
            {
                BindBeforeExecuted(commandIdText, OnDeleteBeforeExecuted);
            }

            try
            {
                // The postable Delete command is bound in addition to the textual ids; failures
                // here are ignored like the others.
                RevitCommandId deleteCommand = RevitCommandId.LookupPostableCommandId(PostableCommand.Delete);
                if (deleteCommand != null && deleteCommand.CanHaveBinding)
                {
                    _uiApp.CreateAddInCommandBinding(deleteCommand).BeforeExecuted += OnDeleteBeforeExecuted;
                }
            }
            catch
            {
            }

            _bindingsRegistered = true;
        }

        /// <summary>
        /// Looks up a command by its text id and attaches the handler only when Revit allows a
        /// binding on it; any exception leaves that command unbound without affecting the others.
        /// </summary>
        private static void BindBeforeExecuted(
            string commandIdText,
            EventHandler<BeforeExecutedEventArgs> before)
        {
            try
            {
                RevitCommandId commandId = RevitCommandId.LookupCommandId(commandIdText);
                if (commandId != null && commandId.CanHaveBinding)
                {
                    _uiApp.CreateAddInCommandBinding(commandId).BeforeExecuted += before;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the binding of every id that currently has one, each inside its own try so one
        /// failure does not stop the rest; without _uiApp nothing can be removed.
        /// </summary>
        private static void UnregisterCommandBindings()
        {
            if (_uiApp == null)
            {
                return;
            }

            string[] commandIds = NonDeleteCommandIds
                .Concat(DeleteCommandIds)
                .ToArray();
            foreach (string commandIdText in commandIds)
            {
                try
                {
                    RevitCommandId commandId = RevitCommandId.LookupCommandId(commandIdText);
                    if (commandId != null && commandId.HasBinding)
                    {
                        _uiApp.RemoveAddInCommandBinding(commandId);
                    }
                }
                catch
                {
                }
            }

            try
            {
                RevitCommandId deleteCommand = RevitCommandId.LookupPostableCommandId(PostableCommand.Delete);
                if (deleteCommand != null && deleteCommand.HasBinding)
                {
                    _uiApp.RemoveAddInCommandBinding(deleteCommand);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only sets a flag and never cancels the command; the flag lasts until the next Idling,
        /// covering DocumentChanged events raised while the command runs.
        /// </summary>
        private static void OnNonDeleteBeforeExecuted(object sender, BeforeExecutedEventArgs e)
        {
            _suppressNonDeleteCommand = true;
        }

        /// <summary>
        /// Prompts before a bound delete command runs. A fresh snapshot is taken first because the
        /// selection may have changed since the last Idling. A selection of only link instances,
        /// missing settings, or no triggered rule lets the command run unprompted. Either answer
        /// sets _handledDeleteCommand so the following DocumentChanged does not prompt again.
        /// </summary>
        private static void OnDeleteBeforeExecuted(object sender, BeforeExecutedEventArgs e)
        {
            if (_promptOpen || _handledDeleteCommand)
            {
                return;
            }

            CaptureSelectionSnapshot();
            if (_selectionIsOnlyLinks)
            {
                return;
            }

            RevitUiSettings settings = Store.Load();
            if (settings == null)
            {
                return;
            }

            // Example: with a resolved threshold of 50, selecting 50 elements triggers confirmMany
            // and 49 does not, since the comparison is >=.
            int threshold = settings.ResolvedMassDeleteThreshold();
            bool confirmGroupsOrAssemblies = settings.ConfirmDeleteGroupsAndAssemblies
                && SelectedGroupOrAssemblyIds.Count > 0;
            bool confirmMany = settings.ConfirmDeleteManyElements
                && _selectedCount >= threshold;
            bool confirmSheeted = settings.ConfirmDeleteSheetedViews
                && SelectionHasSheetedProtectedView(settings);
            if (!confirmGroupsOrAssemblies && !confirmMany && !confirmSheeted)
            {
                return;
            }

            string[] reasons = BuildReasons(
                confirmGroupsOrAssemblies,
                confirmMany,
                confirmSheeted,
                _selectedCount,
                threshold,
                settings.ShowDeleteBreakdown);

            // Set before the dialog and cleared in finally, so a DocumentChanged or nested delete
            // raised during the modal dialog returns early.
            _promptOpen = true;
            try
            {
                // The main window handle owns the dialog when known; otherwise IntPtr.Zero is
                // passed.
                bool allow = DeleteConfirmWindow.Confirm(
                    _uiApp != null ? _uiApp.MainWindowHandle : IntPtr.Zero,
                    reasons);
                if (!allow)
                {
                    e.Cancel = true;
                    _handledDeleteCommand = true;
                    return;
                }

                _handledDeleteCommand = true;
                // When sheeted views are involved and the user agreed, the selection and its
                // associated views are deleted in this code's own transaction and the native
                // command is cancelled; if that deletion fails, the native command runs instead.
                if (confirmSheeted && TryDeleteCurrentSelection())
                {
                    e.Cancel = true;
                }
            }
            finally
            {
                _promptOpen = false;
            }
        }

        /// <summary>
        /// True when an enabled protection setting has a matching selected sheet-placed view; each
        /// view kind is checked only if its setting is on.
        /// </summary>
        private static bool SelectionHasSheetedProtectedView(RevitUiSettings settings)
        {
            if (settings.ProtectSheetedFloorPlans && SelectedSheetedFloorPlanIds.Count > 0)
            {
                return true;
            }

            if (settings.ProtectSheetedSections && SelectedSheetedSectionIds.Count > 0)
            {
                return true;
            }

            if (settings.ProtectSheetedSchedules && SelectedSheetedScheduleIds.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes the live selection, not the snapshot, together with the views reached through
        /// GetAssociatedViews, so marker elements take their views with them. Returns false without
        /// deleting when there is no active document or the selection is empty, and on any
        /// exception, which lets the caller fall back to the native command.
        /// </summary>
        private static bool TryDeleteCurrentSelection()
        {
            try
            {
                UIDocument uiDoc = _uiApp == null ? null : _uiApp.ActiveUIDocument;
                if (uiDoc == null)
                {
                    return false;
                }

                Document doc = uiDoc.Document;
                ICollection<ElementId> selected = uiDoc.Selection.GetElementIds();
                if (doc == null || selected == null || selected.Count == 0)
                {
                    return false;
                }

                // A set avoids passing the same id twice when a view is both selected and reached
                // through a marker.
                HashSet<ElementId> idsToDelete = new HashSet<ElementId>();
                foreach (ElementId id in selected)
                {
                    idsToDelete.Add(id);
                    Element element = doc.GetElement(id);
                    if (element == null)
                    {
                        continue;
                    }

                    foreach (View associated in GetAssociatedViews(doc, element))
                    {
                        if (associated != null)
                        {
                            idsToDelete.Add(associated.Id);
                        }
                    }
                }

                // All ids are deleted in one transaction; an exception leaves it uncommitted and
                // the method returns false.
                using (Transaction tx = new Transaction(doc, "ZALLAVEL — удаление"))
                {
                    tx.Start();
                    doc.Delete(idsToDelete);
                    tx.Commit();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resets every snapshot field and set, including the document-wide sheeted sets.
        /// </summary>
        private static void ClearSelectionSnapshot()
        {
            _selectedCount = 0;
            _selectionIsOnlyLinks = false;
            _selectionBreakdown = null;
            SelectedGroupOrAssemblyIds.Clear();
            SelectedElementIds.Clear();
            SelectedSheetedFloorPlanIds.Clear();
            SelectedSheetedSectionIds.Clear();
            SelectedSheetedScheduleIds.Clear();
            SheetedFloorPlanIds.Clear();
            SheetedSectionIds.Clear();
            SheetedScheduleIds.Clear();
        }

        /// <summary>
        /// Rebuilds the snapshot from scratch on each call. Link instances are counted but skip all
        /// other classification; ids that no longer resolve count toward _selectedCount and
        /// SelectedElementIds only. Any exception leaves an empty snapshot rather than a partial
        /// one.
        /// </summary>
        private static void CaptureSelectionSnapshot()
        {
            try
            {
                ClearSelectionSnapshot();
                UIDocument uiDoc = _uiApp == null ? null : _uiApp.ActiveUIDocument;
                if (uiDoc == null)
                {
                    return;
                }

                Document doc = uiDoc.Document;
                ICollection<ElementId> ids = uiDoc.Selection.GetElementIds();
                _selectedCount = ids.Count;

                int linkCount = 0;
                Dictionary<string, int> categoryCounts = new Dictionary<string, int>();
                // Placed view ids are collected once per snapshot and shared by the document-wide
                // and the selection-based sheeted sets.
                HashSet<ElementId> placedViewIds = CollectPlacedViewIds(doc);
                CaptureSheetedViews(doc, placedViewIds);
                foreach (ElementId id in ids)
                {
                    SelectedElementIds.Add(id);
                    Element element = doc.GetElement(id);
                    if (element == null)
                    {
                        continue;
                    }

                    if (element is RevitLinkInstance)
                    {
                        linkCount++;
                        continue;
                    }

                    if (element is Group || element is AssemblyInstance)
                    {
                        SelectedGroupOrAssemblyIds.Add(id);
                    }

                    foreach (View view in GetAssociatedViews(doc, element))
                    {
                        RememberSelectedSheetedView(view, id, placedViewIds);
                    }

                    string categoryName = CategoryDisplayName(element);
                    int current;
                    // TryGetValue leaves current at 0 for a new category, so its first element
                    // stores 1.
                    categoryCounts.TryGetValue(categoryName, out current);
                    categoryCounts[categoryName] = current + 1;
                }

                // Requires a non-empty selection: an empty one gives false, so DocumentChanged
                // checks still run.
                _selectionIsOnlyLinks = _selectedCount > 0 && linkCount == _selectedCount;
                _selectionBreakdown = BuildBreakdown(categoryCounts);
            }
            catch
            {
                ClearSelectionSnapshot();
            }
        }

        /// <summary>
        /// Catches deletions that did not pass through a bound delete command. It returns early
        /// while a dialog is open, after its own posted undo or a handled delete command, on undo
        /// and redo, during ungroup or disassemble, for transactions named by scripting tools, and
        /// when additions roughly match deletions. Family documents and link unloads are skipped
        /// too. A refusal is rolled back by posting Undo, since the transaction is already
        /// committed here.
        /// </summary>
        private static void OnDocumentChanged(
            object sender,
            DocumentChangedEventArgs e)
        {
            if (_promptOpen
                || _undoPosted
                || _handledDeleteCommand
                || e.Operation == UndoOperation.TransactionRedone
                || e.Operation == UndoOperation.TransactionUndone
                || _suppressNonDeleteCommand
                || IsUngroupOrDisassembleTransaction(e)
                || IsDynamoOrScriptTransaction(e)
                || IsReplaceNotDelete(e))
            {
                return;
            }

            ICollection<ElementId> deleted = e.GetDeletedElementIds();
            if (deleted == null || deleted.Count == 0)
            {
                return;
            }

            Document doc = e.GetDocument();
            if (doc == null || doc.IsFamilyDocument)
            {
                return;
            }

            if (_selectionIsOnlyLinks || IsLinkOrCadUnloadTransaction(e))
            {
                return;
            }

            RevitUiSettings settings = Store.Load();
            int threshold = settings.ResolvedMassDeleteThreshold();
            if (!settings.ConfirmDeleteGroupsAndAssemblies
                && !settings.ConfirmDeleteManyElements
                && !settings.ConfirmDeleteSheetedViews)
            {
                return;
            }

            // Only deleted elements that were in the snapshot count. Example with threshold 50: 60
            // selected elements deleted with 30 dependents gives 60 and 90, so it prompts; 10
            // selected elements whose deletion removes 200 others gives 10 and does not.
            int deletedSelectedCount = CountDeletedFromSelection(deleted);
            bool confirmGroupsOrAssemblies = settings.ConfirmDeleteGroupsAndAssemblies
                && ContainsSelectedGroupOrAssembly(deleted);
            bool confirmMany = settings.ConfirmDeleteManyElements
                && deletedSelectedCount >= threshold
                && deleted.Count >= threshold;
            bool confirmSheeted = settings.ConfirmDeleteSheetedViews
                && ContainsSelectedSheetedView(deleted, settings);
            if (!confirmGroupsOrAssemblies && !confirmMany && !confirmSheeted)
            {
                return;
            }

            // The count shown is the selected part, not the total deleted.
            string[] reasons = BuildReasons(
                confirmGroupsOrAssemblies,
                confirmMany,
                confirmSheeted,
                deletedSelectedCount,
                threshold,
                settings.ShowDeleteBreakdown);

            _promptOpen = true;
            try
            {
                bool allow = DeleteConfirmWindow.Confirm(
                    _uiApp != null ? _uiApp.MainWindowHandle : IntPtr.Zero,
                    reasons);
                if (!allow)
                {
                    // The undo is posted and only runs after this handler returns.
                    PostUndo();
                }
            }
            finally
            {
                _promptOpen = false;
            }
        }

        /// <summary>
        /// Counts deleted ids that were in the last selection snapshot; returns 0 when either side
        /// is empty.
        /// </summary>
        private static int CountDeletedFromSelection(ICollection<ElementId> deletedIds)
        {
            if (SelectedElementIds.Count == 0 || deletedIds == null || deletedIds.Count == 0)
            {
                return 0;
            }

            int count = 0;
            foreach (ElementId id in deletedIds)
            {
                if (SelectedElementIds.Contains(id))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Matches each non-blank transaction name, trimmed, against fixed substrings
        /// case-insensitively; any match leaves the change alone, and an error while reading names
        /// counts as no match.
        /// </summary>
        private static bool IsDynamoOrScriptTransaction(DocumentChangedEventArgs e)
        {
            try
            {
                ICollection<string> names = e.GetTransactionNames();
                if (names == null || names.Count == 0)
                {
                    return false;
                }

                foreach (string raw in names)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    string name = raw.Trim();
                    if (ContainsIgnoreCase(name, "Dynamo")
                        || ContainsIgnoreCase(name, "IronPython")
                        || ContainsIgnoreCase(name, "Python Script")
                        || ContainsIgnoreCase(name, "pyRevit")
                        || ContainsIgnoreCase(name, "Macro")
                        || ContainsIgnoreCase(name, "External Event")
                        || ContainsIgnoreCase(name, "Transaction from Dynamo"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Treats a change as a replacement when the added and deleted counts are within a factor
        /// of two: 10 deleted with 5 to 20 added gives a ratio in 0.5 to 2.0 and returns true,
        /// while 10 deleted with 4 added gives 0.4 and returns false. No additions, no deletions or
        /// an exception return false.
        /// </summary>
        private static bool IsReplaceNotDelete(DocumentChangedEventArgs e)
        {
            try
            {
                ICollection<ElementId> deleted = e.GetDeletedElementIds();
                ICollection<ElementId> added = e.GetAddedElementIds();
                if (deleted == null || deleted.Count == 0 || added == null || added.Count == 0)
                {
                    return false;
                }

                double ratio = (double)added.Count / deleted.Count;
                return ratio >= 0.5 && ratio <= 2.0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True as soon as any deleted id was a group or assembly in the snapshot.
        /// </summary>
        private static bool ContainsSelectedGroupOrAssembly(ICollection<ElementId> deletedIds)
        {
            if (SelectedGroupOrAssemblyIds.Count == 0)
            {
                return false;
            }

            foreach (ElementId id in deletedIds)
            {
                if (SelectedGroupOrAssemblyIds.Contains(id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks deleted ids against both the selection-based and the document-wide sheeted sets,
        /// so deleting any sheet-placed view of an enabled kind prompts even if it was not selected
        /// directly.
        /// </summary>
        private static bool ContainsSelectedSheetedView(
            ICollection<ElementId> deletedIds,
            RevitUiSettings settings)
        {
            if (settings == null
                || deletedIds == null
                || deletedIds.Count == 0)
            {
                return false;
            }

            foreach (ElementId id in deletedIds)
            {
                if (settings.ProtectSheetedFloorPlans
                    && (SelectedSheetedFloorPlanIds.Contains(id) || SheetedFloorPlanIds.Contains(id)))
                {
                    return true;
                }

                if (settings.ProtectSheetedSections
                    && (SelectedSheetedSectionIds.Contains(id) || SheetedSectionIds.Contains(id)))
                {
                    return true;
                }

                if (settings.ProtectSheetedSchedules
                    && (SelectedSheetedScheduleIds.Contains(id) || SheetedScheduleIds.Contains(id)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sorts each placed view into the first matching protected kind, checking floor plan, then
        /// section, then schedule, so a view lands in at most one set; other placed views are not
        /// recorded.
        /// </summary>
        private static void CaptureSheetedViews(Document document, HashSet<ElementId> placedViewIds)
        {
            if (document == null || placedViewIds == null || placedViewIds.Count == 0)
            {
                return;
            }

            foreach (ElementId id in placedViewIds)
            {
                View view = document.GetElement(id) as View;
                if (view == null)
                {
                    continue;
                }

                if (IsFloorPlanView(view))
                {
                    SheetedFloorPlanIds.Add(view.Id);
                }
                else if (IsSectionView(view))
                {
                    SheetedSectionIds.Add(view.Id);
                }
                else if (IsRegularOrMaterialSchedule(view as ViewSchedule))
                {
                    SheetedScheduleIds.Add(view.Id);
                }
            }
        }

        /// <summary>
        /// Records a view reached from the selection only if it is placed on a sheet, and adds the
        /// selected id as well so a deleted marker id also matches.
        /// </summary>
        private static void RememberSelectedSheetedView(
            View view,
            ElementId selectedOrMarkerId,
            HashSet<ElementId> placedViewIds)
        {
            if (view == null || placedViewIds == null || !placedViewIds.Contains(view.Id))
            {
                return;
            }

            if (IsFloorPlanView(view))
            {
                SelectedSheetedFloorPlanIds.Add(view.Id);
                if (selectedOrMarkerId != null)
                {
                    SelectedSheetedFloorPlanIds.Add(selectedOrMarkerId);
                }
            }
            else if (IsSectionView(view))
            {
                SelectedSheetedSectionIds.Add(view.Id);
                if (selectedOrMarkerId != null)
                {
                    SelectedSheetedSectionIds.Add(selectedOrMarkerId);
                }
            }
            else if (IsRegularOrMaterialSchedule(view as ViewSchedule))
            {
                SelectedSheetedScheduleIds.Add(view.Id);
                if (selectedOrMarkerId != null)
                {
                    SelectedSheetedScheduleIds.Add(selectedOrMarkerId);
                }
            }
        }

        /// <summary>
        /// Maps an element to the views it stands for: a view maps to itself, and an elevation
        /// marker maps to the view in each of its slots. An element in one of the marker categories
        /// maps to its own id resolved as a View; anything else yields an empty list.
        /// </summary>
        private static IEnumerable<View> GetAssociatedViews(Document document, Element element)
        {
            List<View> result = new List<View>();
            View directView = element as View;
            if (directView != null)
            {
                result.Add(directView);
                return result;
            }

            ElevationMarker marker = element as ElevationMarker;
            if (marker != null)
            {
                // If the slot count cannot be read, no views are returned; a failing slot is
                // skipped while the others are still read.
                int count = 0;
                try
                {
                    count = marker.MaximumViewCount;
                }
                catch
                {
                    return result;
                }

                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        ElementId viewId = marker.GetViewId(i);
                        if (viewId != null && viewId != ElementId.InvalidElementId)
                        {
                            View view = document.GetElement(viewId) as View;
                            if (view != null)
                            {
                                result.Add(view);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return result;
            }

            if (!IsViewMarkerCategory(element))
            {
                return result;
            }

            View markerView = document.GetElement(element.Id) as View;
            if (markerView != null)
            {
                result.Add(markerView);
            }

            return result;
        }

        /// <summary>
        /// Compares the built-in category against five fixed values; if reading the built-in
        /// category throws, it falls back to substring checks on the category name.
        /// </summary>
        private static bool IsViewMarkerCategory(Element element)
        {
            Category category = element == null ? null : element.Category;
            if (category == null)
            {
                return false;
            }

            try
            {
                long bic = (long)category.BuiltInCategory;
                return bic == -2000278L
                    || bic == -2000400L
                    || bic == -2000535L
                    || bic == -2000537L
                    || bic == -2000198L;
            }
            catch
            {
                string name = category.Name ?? string.Empty;
                return name.IndexOf("сечен", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("разрез", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("фасад", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("выноск", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("viewer", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// True for the three view kinds that the protection settings cover.
        /// </summary>
        private static bool IsProtectedViewType(View view)
        {
            return IsFloorPlanView(view)
                || IsSectionView(view)
                || IsRegularOrMaterialSchedule(view as ViewSchedule);
        }

        /// <summary>
        /// Engineering plans count as floor plans.
        /// </summary>
        private static bool IsFloorPlanView(View view)
        {
            if (view == null)
            {
                return false;
            }

            ViewType type = view.ViewType;
            return type == ViewType.FloorPlan || type == ViewType.EngineeringPlan;
        }

        private static bool IsSectionView(View view)
        {
            return view != null && view.ViewType == ViewType.Section;
        }

        /// <summary>
        /// Accepts material takeoffs and category-bound schedules. It rejects title block revision
        /// schedules, key schedules, three listed category ids, and category ids 0 and -1. Any API
        /// exception returns false.
        /// </summary>
        private static bool IsRegularOrMaterialSchedule(ViewSchedule schedule)
        {
            if (schedule == null)
            {
                return false;
            }

            try
            {
                if (schedule.IsTitleblockRevisionSchedule)
                {
                    return false;
                }

                ScheduleDefinition definition = schedule.Definition;
                if (definition == null)
                {
                    return false;
                }

                if (definition.IsKeySchedule)
                {
                    return false;
                }

                if (definition.IsMaterialTakeoff)
                {
                    return true;
                }

                long categoryId = RevitElementId.Long(definition.CategoryId);
                if (categoryId == -2000279L
                    || categoryId == -2003100L
                    || categoryId == -2006070L)
                {
                    return false;
                }

                return categoryId > 0 || categoryId < -1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gathers every view shown through a viewport and every schedule placed as a schedule
        /// sheet instance; on error the ids found so far are returned.
        /// </summary>
        private static HashSet<ElementId> CollectPlacedViewIds(Document document)
        {
            HashSet<ElementId> ids = new HashSet<ElementId>();
            if (document == null)
            {
                return ids;
            }

            try
            {
                FilteredElementCollector viewportCollector = new FilteredElementCollector(document);
                foreach (Element element in viewportCollector.OfClass(typeof(Viewport)))
                {
                    Viewport viewport = element as Viewport;
                    if (viewport != null && viewport.ViewId != null)
                    {
                        ids.Add(viewport.ViewId);
                    }
                }

                FilteredElementCollector scheduleCollector = new FilteredElementCollector(document);
                foreach (Element element in scheduleCollector.OfClass(typeof(ScheduleSheetInstance)))
                {
                    ScheduleSheetInstance sheetInstance = element as ScheduleSheetInstance;
                    if (sheetInstance != null && sheetInstance.ScheduleId != null)
                    {
                        ids.Add(sheetInstance.ScheduleId);
                    }
                }
            }
            catch
            {
            }

            return ids;
        }

        /// <summary>
        /// Uses the same name matching as IsDynamoOrScriptTransaction with English and Russian
        /// fragments and the command id texts, so ungroup or disassemble changes are skipped even
        /// when the BeforeExecuted flag was not raised.
        /// </summary>
        private static bool IsUngroupOrDisassembleTransaction(DocumentChangedEventArgs e)
        {
            try
            {
                ICollection<string> names = e.GetTransactionNames();
                if (names == null || names.Count == 0)
                {
                    return false;
                }

                foreach (string raw in names)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    string name = raw.Trim();
                    if (ContainsIgnoreCase(name, "Ungroup")
                        || ContainsIgnoreCase(name, "Disassemble")
                        || ContainsIgnoreCase(name, "EDITGROUP_UNGROUP")
                        || ContainsIgnoreCase(name, "ASSEMBLY_DISASSEMBLE")
                        || ContainsIgnoreCase(name, "Разгруппир")
                        || ContainsIgnoreCase(name, "Разобрать")
                        || ContainsIgnoreCase(name, "Разборк"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Uses the same name matching for link removal and unload transactions, so removing or
        /// unloading links does not prompt.
        /// </summary>
        private static bool IsLinkOrCadUnloadTransaction(DocumentChangedEventArgs e)
        {
            try
            {
                ICollection<string> names = e.GetTransactionNames();
                if (names == null || names.Count == 0)
                {
                    return false;
                }

                foreach (string raw in names)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    string name = raw.Trim();
                    if (ContainsIgnoreCase(name, "Remove Link")
                        || ContainsIgnoreCase(name, "Delete Link")
                        || ContainsIgnoreCase(name, "Unload")
                        || ContainsIgnoreCase(name, "Revit Link")
                        || ContainsIgnoreCase(name, "Удаление связи")
                        || ContainsIgnoreCase(name, "Удалить связь")
                        || ContainsIgnoreCase(name, "Выгрузка")
                        || ContainsIgnoreCase(name, "Связь Revit")
                        || ContainsIgnoreCase(name, "CAD Link")
                        || ContainsIgnoreCase(name, "Связь CAD"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Ordinal case-insensitive search; haystack must be non-null, which the callers ensure by
        /// skipping blank names.
        /// </summary>
        private static bool ContainsIgnoreCase(string haystack, string needle)
        {
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Posts Undo only if Revit reports it can be posted now. _undoPosted is set before posting
        /// so DocumentChanged events until the next Idling are ignored, and the one-shot Idling
        /// handler is attached in every case so the flag is always cleared.
        /// </summary>
        private static void PostUndo()
        {
            try
            {
                if (_uiApp != null)
                {
                    RevitCommandId undo = RevitCommandId.LookupPostableCommandId(PostableCommand.Undo);
                    if (undo != null && _uiApp.CanPostCommand(undo))
                    {
                        _undoPosted = true;
                        _uiApp.PostCommand(undo);
                    }
                }
            }
            catch
            {
                _undoPosted = false;
            }
            finally
            {
                if (_uiControlled != null)
                {
                    _uiControlled.Idling += ClearUndoFlagOnce;
                }
            }
        }

        /// <summary>
        /// Detaches itself on its first call, so it runs once per PostUndo.
        /// </summary>
        private static void ClearUndoFlagOnce(object sender, IdlingEventArgs e)
        {
            if (_uiControlled != null)
            {
                _uiControlled.Idling -= ClearUndoFlagOnce;
            }

            _undoPosted = false;
        }

        /// <summary>
        /// Builds dialog lines in a fixed order: groups, count, sheeted views, then the breakdown.
        /// The breakdown comes from the selection snapshot, so it describes what was selected
        /// rather than exactly what was deleted.
        /// </summary>
        private static string[] BuildReasons(
            bool confirmGroups,
            bool confirmMany,
            bool confirmSheeted,
            int count,
            int threshold,
            bool showBreakdown)
        {
            List<string> reasons = new List<string>();
            if (confirmGroups)
            {
                reasons.Add("Среди удаляемых есть группы или сборки.");
            }

            if (confirmMany)
            {
                reasons.Add("Удаляется " + count + " элементов (порог " + threshold + ").");
            }

            if (confirmSheeted)
            {
                reasons.Add("Среди удаляемых есть виды, расположенные на листах.");
            }

            if (showBreakdown && !string.IsNullOrWhiteSpace(_selectionBreakdown))
            {
                reasons.Add("Будет удалено: " + _selectionBreakdown + ".");
            }

            return reasons.ToArray();
        }

        /// <summary>
        /// Groups and assemblies get fixed labels that match keys in RussianCategoryNoun; elements
        /// without a named category share one fallback label.
        /// </summary>
        private static string CategoryDisplayName(Element element)
        {
            if (element is Group)
            {
                return "Группы";
            }

            if (element is AssemblyInstance)
            {
                return "Сборки";
            }

            Category category = element.Category;
            if (category != null && !string.IsNullOrWhiteSpace(category.Name))
            {
                return category.Name;
            }

            return "Прочие";
        }

        /// <summary>
        /// Orders categories by count descending, then by name case-insensitively in the current
        /// culture, and joins them with commas; returns null when there are none. Example: 3 walls
        /// and 5 doors put the doors entry first.
        /// </summary>
        private static string BuildBreakdown(Dictionary<string, int> counts)
        {
            if (counts == null || counts.Count == 0)
            {
                return null;
            }

            List<string> lines = new List<string>();
            List<KeyValuePair<string, int>> ordered = new List<KeyValuePair<string, int>>(counts);
            ordered.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                int byCount = b.Value.CompareTo(a.Value);
                if (byCount != 0)
                {
                    return byCount;
                }

                return StringComparer.CurrentCultureIgnoreCase.Compare(a.Key, b.Key);
            });

            foreach (KeyValuePair<string, int> pair in ordered)
            {
                lines.Add(FormatCategoryCount(pair.Value, pair.Key));
            }

            return string.Join(", ", lines.ToArray());
        }

        private static string FormatCategoryCount(int count, string categoryName)
        {
            string noun = RussianCategoryNoun(count, categoryName);
            return count + " " + noun;
        }

        /// <summary>
        /// Looks up the trimmed lower-case name in a fixed table and returns the word form that
        /// fits the count; unknown names come back unchanged and read as count plus category name.
        /// </summary>
        private static string RussianCategoryNoun(int count, string categoryName)
        {
            string key = (categoryName ?? string.Empty).Trim().ToLowerInvariant();
            switch (key)
            {
                case "стены":
                    return PickPlural(count, "стена", "стены", "стен");
                case "размеры":
                    return PickPlural(count, "размер", "размера", "размеров");
                case "помещения":
                    return PickPlural(count, "помещение", "помещения", "помещений");
                case "двери":
                    return PickPlural(count, "дверь", "двери", "дверей");
                case "окна":
                    return PickPlural(count, "окно", "окна", "окон");
                case "оси":
                    return PickPlural(count, "ось", "оси", "осей");
                case "уровни":
                    return PickPlural(count, "уровень", "уровня", "уровней");
                case "виды":
                    return PickPlural(count, "вид", "вида", "видов");
                case "группы":
                    return PickPlural(count, "группа", "группы", "групп");
                case "сборки":
                    return PickPlural(count, "сборка", "сборки", "сборок");
                case "перекрытия":
                    return PickPlural(count, "перекрытие", "перекрытия", "перекрытий");
                case "колонны":
                    return PickPlural(count, "колонна", "колонны", "колонн");
                case "трубы":
                    return PickPlural(count, "труба", "трубы", "труб");
                case "семейства":
                    return PickPlural(count, "семейство", "семейства", "семейств");
                default:
                    return categoryName;
            }
        }

        /// <summary>
        /// Chooses among three forms by the last two digits: 11 to 19 take many; otherwise a last
        /// digit of 2 to 4 takes few, 1 takes one, and the rest take many. For example 21 gives
        /// one, 12 gives many, 23 gives few and 0 gives many; negative counts use their absolute
        /// value.
        /// </summary>
        private static string PickPlural(int count, string one, string few, string many)
        {
            int n = Math.Abs(count);
            int mod100 = n % 100;
            int mod10 = mod100 % 10;
            if (mod100 > 10 && mod100 < 20)
            {
                return many;
            }

            if (mod10 > 1 && mod10 < 5)
            {
                return few;
            }

            if (mod10 == 1)
            {
                return one;
            }

            return many;
        }
    }
}
