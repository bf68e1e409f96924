using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DrareNo
{
    /// <summary>
    /// The launcher's window. The SDK starts only when the user gives consent, and revoking it
    /// stops and destroys the SDK. A timer polls the SDK so the status text stays current.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly EsdkHost _host = new EsdkHost();
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        public MainWindow()
        {
            Title = "DrareNo";
            Width = 420;
            Height = 180;

            var consent = new Button { Content = "Give consent and start" };
            consent.Click += (s, e) => { _host.StartWithConsent(); ShowStatus(); };
            var revoke = new Button { Content = "Revoke consent", Margin = new Thickness(0, 4, 0, 0) };
            revoke.Click += (s, e) => { _host.StopAndDestroy(); ShowStatus(); };

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(consent);
            panel.Children.Add(revoke);
            panel.Children.Add(_status);
            Content = panel;

            _pollTimer.Tick += (s, e) => { _host.PollStatus(); ShowStatus(); };
            _pollTimer.Start();
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            Closed += (s, e) =>
            {
                _pollTimer.Stop();
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                _host.Dispose();
            };
            ShowStatus();
        }

        /// <summary>Raised on a thread-pool thread; EsdkHost takes its own lock.</summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            _host.RefreshNetwork();
        }

        private void ShowStatus()
        {
            _status.Text = "State: " + _host.State + "\nReason: " + _host.Reason + "\nError: " + _host.LastError;
        }
    }
}
