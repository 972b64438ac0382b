/*
 * Releases the user's ownership in a workshared document after it syncs with central, when the
 * RelinquishElementsAfterSync setting is on. The sync handler only records the document. The next
 * Idling event takes it, clears it and calls WorksharingUtils.RelinquishOwnership. Start
 * subscribes both handlers and Stop unsubscribes them and drops any pending document. Errors in
 * either handler are swallowed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace RalteVio.Services
{
    public static class RelinquishAfterSyncService
    {
        private static UIControlledApplication? _application;
        private static Document? _pendingDocument;
        private static bool _started;
        /// <summary>
        /// Guards Start and Stop only; the event handlers read and write _pendingDocument without
        /// it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Settings are loaded on every sync, so a changed setting applies to the next sync.
        /// </summary>
        private static readonly RevitUiSettingsStore Store = new RevitUiSettingsStore();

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
                    // Stop takes Gate again on the same thread, which lock allows, so a second
                    // Start does not add duplicate handlers.
                    Stop();
                }

                _application = application;
                _application.ControlledApplication.DocumentSynchronizedWithCentral += OnSynchronized;
                _application.Idling += OnIdling;
                _started = true;
            }
        }

        public static void Stop()
        {
            lock (Gate)
            {
                if (!_started || _application == null)
                {
                    return;
                }

                _application.ControlledApplication.DocumentSynchronizedWithCentral -= OnSynchronized;
                _application.Idling -= OnIdling;
                _application = null;
                _pendingDocument = null;
                _started = false;
            }
        }

        private static void OnSynchronized(object? sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            try
            {
                if (Store.Load().RelinquishElementsAfterSync && e.Document?.IsWorkshared == true)
                {
                    // Only one document is held, so a second sync before idling replaces the
                    // first.
                    _pendingDocument = e.Document;
                }
            }
            catch
            {
                // Синхронизация не должна срываться из-за проблем чтения настроек.
            }
        }

        private static void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            var document = _pendingDocument;
            // Cleared before the work, so a failing relinquish is not retried on later idle ticks.
            _pendingDocument = null;
            if (document == null)
            {
                return;
            }

            try
            {
                // The document may have closed or changed between the sync and this idle tick.
                if (document.IsValidObject && document.IsWorkshared)
                {
                    // The true argument asks to relinquish everything the options cover.
                    var options = new RelinquishOptions(true);
                    WorksharingUtils.RelinquishOwnership(document, options, new TransactWithCentralOptions());
                }
            }
            catch
            {
                // Ошибка освобождения элементов не влияет на синхронизацию.
            }
        }
    }
}
