using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Markdly.Onboarding;

namespace Markdly;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared across all windows, so the lists outlive any single one.
        /// </summary>
        private static readonly List<Markdly.MainWindow> s_windows = new();
        private static readonly List<Markdly.MainWindow> s_frontOrder = new();
        private static readonly List<Markdly.MainWindow> s_sessionWindows = new();
        /// <summary>
        /// Three-second first-frame budget shared by every window.
        /// </summary>
        private static readonly TimeSpan FirstFrameBudget = TimeSpan.FromSeconds(3);

        // Registers the anchor right away when the element is loaded, otherwise
        // as soon as it loads.
        void RegisterOnboardingAnchor(string id, FrameworkElement? element, Func<double> cornerRadius)
        {
            // A missing control gets no anchor and no retry.
            if (element is null) return;
            if (element.IsLoaded)
            {
                _onboardingHost?.RegisterAnchor(id, element, cornerRadius());
            }
            else element.Loaded += (_, _) =>
            {
                // The radius is read when Loaded fires, so it reflects the loaded layout.
                _onboardingHost?.RegisterAnchor(id, element, cornerRadius());
            };
        }

        // Waits out the welcome document's read timeout, then offers the step's
        // Continue unless the wait was canceled or replaced meanwhile.
        async Task DriveEmptyStartupTutorialAsync(CancellationTokenSource token)
        {
            try
            { await Task.Delay(MarkdlyExperience.WelcomeDocReadTimeout, token.Token).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            // The delay can finish just before a cancel, and a newer wait may have replaced this
            // source, so both are checked again before the step changes.
            if (token.IsCancellationRequested || !ReferenceEquals(_readTimeoutCts, token)) return;
            ShowStepContinue();
        }
    }
