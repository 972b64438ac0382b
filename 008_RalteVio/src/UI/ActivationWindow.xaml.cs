/*
 * Keeps one ActivationService for its whole life. On load it checks activation off the UI thread,
 * then shows the status and, when not activated, the service's last message. Password sign-in
 * (optionally as a trial) and device login both disable the two sign-in buttons while they run and
 * end in Done. Done refreshes the status, shows the result in grey or red, and closes the window
 * only when it is embedded and the sign-in succeeded. Device login shows its code and URL through
 * a callback and is cancelled when the window closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using RalteVio.Services;

namespace RalteVio.UI
{
    /// <summary>
    /// Licence status, sign-in (with the trial option) and device login. Embedded (opened from
    /// another plugin window to sign in again) closes itself once the licence is confirmed.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        private readonly ActivationService _service;
        private readonly bool _embedded;
        /// <summary>
        /// The token source of the latest device login; the Closed handler cancels it, which ends
        /// the wait for browser confirmation.
        /// </summary>
        private CancellationTokenSource? _deviceLogin;

        public ActivationWindow(ActivationService service, bool embedded)
        {
            InitializeComponent();
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _embedded = embedded;
            Loaded += Window_Loaded;
            Closed += (_, _) => _deviceLogin?.Cancel();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The first check may ask the server, so it runs off the UI thread.
            SetBusy(true);
            var activated = await Task.Run(_service.IsActivated);
            SetBusy(false);
            ShowStatus();
            // When activation succeeds, the status lines are enough and no message is shown.
            if (!activated) ShowMessage(false, _service.LastMessage);
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // The control values are read here on the UI thread, because the Task.Run lambda below
            // must not touch controls.
            var email = EmailBox.Text;
            var password = PasswordInput.Password;
            var trial = TrialBox.IsChecked == true;
            SetBusy(true);
            var result = await Task.Run(() => _service.SignIn(email, password, trial));
            SetBusy(false);
            Done(result);
        }

        private async void Device_Click(object sender, RoutedEventArgs e)
        {
            // Each click gets a new source; the buttons stay disabled until the login ends, so
            // this window starts only one login at a time.
            _deviceLogin = new CancellationTokenSource();
            SetBusy(true);
            ShowMessage(true, "Запрос кода…");
            var result = await _service.SignInWithDeviceAsync((code, url) =>
            {
                DeviceCodeBox.Text = "Код: " + code + Environment.NewLine + url;
                DeviceCodeBox.Visibility = Visibility.Visible;
                ShowMessage(true, "Ожидание подтверждения в браузере…");
            }, _deviceLogin.Token);
            SetBusy(false);
            Done(result);
        }

        private void Done(ActivationResult result)
        {
            ShowStatus();
            ShowMessage(result.Success, result.Message);
            // A standalone window stays open and shows the new status; an embedded one returns to
            // the window that opened it.
            if (result.Success && _embedded) Close();
        }

        private void ShowStatus()
        {
            // The status depends only on ActiveUntil: a date means active, with a tariff and an
            // expiry date, and no date means not active.
            var until = _service.ActiveUntil();
            StatusText.Text = until.HasValue ? "Лицензия: активна" : "Лицензия: не активна";
            TariffText.Text = until.HasValue
                ? "Тариф: " + (_service.Tariff ?? "—") + ", действует до " + until.Value.ToString("dd.MM.yyyy")
                : "Тариф: —";
        }

        private void ShowMessage(bool ok, string? text)
        {
            MessageText.Foreground = ok ? Brushes.DimGray : Brushes.Firebrick;
            MessageText.Text = text ?? string.Empty;
        }

        private void SetBusy(bool busy)
        {
            // The close button is left enabled, so the user can leave during a login; closing also
            // cancels a device login.
            SignInButton.IsEnabled = !busy;
            DeviceButton.IsEnabled = !busy;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
