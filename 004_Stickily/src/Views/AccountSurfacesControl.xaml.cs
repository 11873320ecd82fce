/*
 * Shows one of two account panels based on license state. Each refresh collapses both panels
 * first; unauthenticated users then see neither, free-tier users see a headline counting their
 * cross-app entitlements, and Pro users see a panel with an optional signed-in email and a count
 * of other apps. Refresh moves itself onto the UI thread before touching any control, so it can be
 * called from any thread. The email is read from the running application object and is left out if
 * anything along the way is missing or throws.
 */
using System.Windows;
using System.Windows.Controls;
using Stickily.Services;
using Stickily.Utilities;
using WpfApplication = System.Windows.Application;

namespace Stickily.Views
{
    /// <summary>
    /// Account-page surface that exposes cross-app entitlements to free-tier users,
    /// plus a portfolio management panel for Pro users.
    /// </summary>
    public partial class AccountSurfacesControl : UserControl
    {
        public AccountSurfacesControl()
        {
            InitializeComponent();
        }

        public void Refresh(LicenseService licenseService)
        {
            // Off the UI thread, the same call is queued on the dispatcher and this call returns
            // at once, because WPF controls may only be changed by their owning thread; the update
            // then happens later.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => Refresh(licenseService));
                return;
            }

            // Collapsing both panels first keeps a panel from a previous state, such as before
            // sign-out or upgrade, from staying visible.
            CrossAppPanel.Visibility = Visibility.Collapsed;
            PortfolioPanel.Visibility = Visibility.Collapsed;

            if (!licenseService.IsAuthenticated)
                return;

            // Cross-app concessive acknowledgement: show to free-tier holders only.
            // Pro-tier holders see the portfolio panel as the dedicated entry point.
            if (!licenseService.IsPro)
            {
                var crossAppEntitlements = licenseService.CrossAppEntitlements();
                // With zero entitlements the free-tier panel stays collapsed instead of showing a
                // count of 0.
                if (crossAppEntitlements.Count > 0)
                {
                    CrossAppHeadline.Text = CrossAppHeadline_(crossAppEntitlements.Count);
                    CrossAppPanel.Visibility = Visibility.Visible;
                }
            }
            else
            {
                var email = ResolveEmail(licenseService);
                if (!string.IsNullOrWhiteSpace(email))
                {
                    PortfolioEmailLabel.Text = $"Signed in as {email}";
                    PortfolioEmailLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    PortfolioEmailLabel.Visibility = Visibility.Collapsed;
                }

                // Each Pro label is shown or hidden explicitly on every refresh, so a label from
                // an earlier refresh can't linger when its value is now empty or zero.
                var otherCount = licenseService.CrossAppEntitlements().Count;
                if (otherCount > 0)
                {
                    PortfolioCrossAppLabel.Text = CrossAppLine(otherCount);
                    PortfolioCrossAppLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    PortfolioCrossAppLabel.Visibility = Visibility.Collapsed;
                }

                PortfolioPanel.Visibility = Visibility.Visible;
            }
        }

        private void ManagePortfolio_Click(object sender, RoutedEventArgs e)
        {
            ShellActions.TryOpenUrl("https://portfolio.example/account", nameof(AccountSurfacesControl) + " manage portfolio");
        }

        /// <summary>
        /// Exactly one takes the singular wording; for example, 3 gives "3 … apps".
        /// </summary>
        private static string CrossAppHeadline_(int count) =>
            count == 1
                ? "You own 1 Harbor Pro app on this account."
                : $"You own {count} Harbor Pro apps on this account.";

        private static string CrossAppLine(int count) =>
            count == 1
                ? "You also own 1 other Harbor Pro app on this account."
                : $"You also own {count} other Harbor Pro apps on this account.";

        private static string? ResolveEmail(LicenseService licenseService)
        {
            // Surfacing the email here is optional — the portfolio panel still works without it.
            try
            {
                // A null at any step, or an application object that is not App, gives null; any
                // exception is swallowed so the panel still shows.
                var app = WpfApplication.Current as App;
                var manager = app?.TaldaToObserver?.Manager;
                var email = manager?.Account?.Email;
                if (!string.IsNullOrWhiteSpace(email))
                    return email;
            }
            catch
            {
                // Best-effort only.
            }

            return null;
        }
    }
}
