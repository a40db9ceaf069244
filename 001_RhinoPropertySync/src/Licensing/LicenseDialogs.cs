/*
 * Builds the modal licence dialogs shown over the Rhino main window with Eto.Forms: a key-entry
 * prompt, a failure prompt that asks whether to try again, and a confirmation. ShowLicensePopup
 * returns the trimmed key, or an empty string when no key is accepted. ShowRetryPopup takes an
 * ActivationOutcome, picks a layout and message from its Result and reports whether the user chose
 * the retry button. ShowSuccessPopup only acknowledges success. All three share one layout
 * pattern, a white padded body above a grey footer with right-aligned buttons, and every link goes
 * through OpenUrl.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace RhinoPropertySync.Licensing
{
    /// <summary>
    /// Holds no fields, so each call builds a fresh dialog and nothing carries over between calls.
    /// </summary>
    internal static class LicenseDialogs
    {
        // ---------------------------------------------------------------
        // 1. First-Run Activation Popup
        // ---------------------------------------------------------------
        public static string ShowLicensePopup()
        {
            // Stays empty unless the Activate handler accepts the input, so Cancel, Escape, the
            // trial link and closing the window all return "".
            string result = "";

            var dialog = new Dialog<DialogResult>
            {
                Title = "Facet - Activate Facet",
                Resizable = false
            };

            var layout = new TableLayout
            {
                Padding = 20,
                Spacing = new Size(10, 10),
                BackgroundColor = Colors.White
            };

            layout.Rows.Add(new TableRow(new Label { Text = "Facet License", Font = new Font(FontFamilies.Sans, 11, FontStyle.Bold) }));
            layout.Rows.Add(new TableRow(new Label { Text = "Please enter your License Key to activate:", Width = 300 }));

            // The placeholder only hints at the expected shape; the sole check on the text is the
            // length test in the Activate handler.
            var input = new TextBox { PlaceholderText = "XXXXXX-XXXXXX-XXXXXX-XXXXXX-XXXXXX-XX" };
            layout.Rows.Add(new TableRow(input));

            var helpLink = new LinkButton { Text = "How to activate your license" };
            helpLink.Click += (s, e) => OpenUrl("https://vendor.example/documentation/activating-your-license");
            layout.Rows.Add(new TableRow(helpLink));

            var trialLink = new LinkButton { Text = "New to Facet? Start a free trial" };
            trialLink.Click += (s, e) =>
            {
                // Closing with Cancel first lets ShowModal return, so the method yields an empty
                // string; the gallery is queued with AsyncInvoke so it opens after the modal loop
                // has finished rather than from inside it.
                dialog.Close(DialogResult.Cancel);

                // Launch the Gallery after the activation popup closes
                Application.Instance.AsyncInvoke(() =>
                {
                    // Exceptions from opening the gallery are discarded here, so they never
                    // propagate out of the queued callback.
                    try { GalleryWindow.ShowOrActivate(); }
                    catch { }
                });
            };
            layout.Rows.Add(new TableRow(trialLink));

            var footer = new TableLayout { Padding = new Padding(20, 10), BackgroundColor = SystemColors.Control };
            var btnActivate = new Button { Text = "Activate" };
            var btnCancel = new Button { Text = "Cancel" };

            btnActivate.Click += (s, e) =>
            {
                // Length is tested before trimming, so "  abc  " (7 characters) passes and "abc"
                // is returned; shorter input keeps the dialog open behind a message box.
                if (input.Text.Length > 5)
                {
                    result = input.Text.Trim();
                    dialog.Close(DialogResult.Ok);
                }
                else MessageBox.Show("Invalid Key", "Error", MessageBoxType.Information);
            };

            btnCancel.Click += (s, e) => dialog.Close(DialogResult.Cancel);

            // Enter triggers Activate and Escape triggers Cancel.
            dialog.DefaultButton = btnActivate;
            dialog.AbortButton = btnCancel;

            var btnTable = new TableLayout { Spacing = new Size(10, 0) };
            btnTable.Rows.Add(new TableRow(btnActivate, btnCancel));
            // The empty cell set to scale takes all spare width, pushing the button table to the
            // right edge of the footer.
            footer.Rows.Add(new TableRow(new TableCell(null, true), btnTable));

            // The body item expands to fill the dialog while the footer keeps its natural height.
            dialog.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { new StackLayoutItem(layout, true), new StackLayoutItem(footer, false) }
            };

            // Blocks until a handler calls Close; result is read only after that, so it holds
            // whatever the Activate handler stored.
            dialog.ShowModal(RhinoEtoApp.MainWindow);
            return result;
        }

        // ---------------------------------------------------------------
        // 2. Failure Popup
        // ---------------------------------------------------------------
        public static bool ShowRetryPopup(ActivationOutcome outcome)
        {
            // DeniedSeats gets its own fixed text and an upgrade link; every other result is
            // described by DescribeError in the else branch.
            bool isSeatsLimit = (outcome.Result == ActivationResult.DeniedSeats);

            var dialog = new Dialog<DialogResult>
            {
                Title = isSeatsLimit ? "Facet - Limit Reached" : "Facet - Access Denied",
                Resizable = true
            };

            var layout = new TableLayout
            {
                Padding = 20,
                Spacing = new Size(10, 15),
                BackgroundColor = Colors.White
            };

            if (isSeatsLimit)
            {
                layout.Rows.Add(new TableRow(new Label { Text = "All Seats in Use", Font = new Font(FontFamilies.Sans, 14, FontStyle.Bold) }));
                layout.Rows.Add(new TableRow(new Label
                {
                    Text = "All Facet seats on this license are currently in use.\n\nPlease close the script on another computer to free up a seat, or try again in a moment.",
                    Wrap = WrapMode.Word,
                    Width = 400,
                    Height = 90
                }));

                var upgradeLink = new LinkButton { Text = "How to upgrade your license" };
                upgradeLink.Click += (s, e) => OpenUrl("https://vendor.example/documentation/how-to-upgrade-your-license");
                layout.Rows.Add(new TableRow(upgradeLink));

                var btnRetry = new Button { Text = "Retry", Width = 80 };
                var btnCancel = new Button { Text = "Cancel", Width = 80 };

                // In both branches only the Retry button closes with DialogResult.Retry, which is
                // the one value the method turns into true.
                btnRetry.Click += (s, e) => dialog.Close(DialogResult.Retry);
                btnCancel.Click += (s, e) => dialog.Close(DialogResult.Cancel);

                dialog.DefaultButton = btnRetry;
                dialog.AbortButton = btnCancel;

                var btnTable = new TableLayout { Spacing = new Size(10, 0) };
                btnTable.Rows.Add(new TableRow(btnRetry, btnCancel));
                var footer = new TableLayout { Padding = new Padding(20, 10), BackgroundColor = SystemColors.Control };
                footer.Rows.Add(new TableRow(new TableCell(null, true), btnTable));

                dialog.Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items = { new StackLayoutItem(layout, true), new StackLayoutItem(footer, false) }
                };
            }
            else
            {
                string msg = DescribeError(outcome);
                layout.Rows.Add(new TableRow(new Label { Text = msg, Wrap = WrapMode.Word, Width = 400, Height = 90 }));

                // The support link appears only for DeniedMachine and UnknownError; other failures
                // show just the message and buttons.
                if (outcome.Result == ActivationResult.DeniedMachine || outcome.Result == ActivationResult.UnknownError)
                {
                    var supportLink = new LinkButton { Text = "Contact Support" };

                    // RawCode is percent-encoded so it can sit inside the mailto query; a null
                    // code becomes empty. The subject literals below are already percent-encoded.
                    string safeError = Uri.EscapeDataString(outcome.RawCode ?? "");
                    string subject = (outcome.Result == ActivationResult.DeniedMachine)
                        ? "Hardware%20Reset%20Request%20-%20Facet"
                        : "Facet%20Error%20Log";
                    // Only UnknownError adds a body carrying the diagnostic code; DeniedMachine
                    // sends the subject alone.
                    string body = (outcome.Result == ActivationResult.UnknownError)
                        ? "&body=Error%20Details:%0A" + safeError
                        : "";

                    supportLink.Click += (s, e) => OpenUrl("mailto:support@vendor.example?subject=" + subject + body);
                    layout.Rows.Add(new TableRow(supportLink));
                }

                // ConnectionError and UnknownError label the button "Retry", while InvalidKey and
                // DeniedMachine label it "Enter New Key"; both labels close with
                // DialogResult.Retry, so the returned value is the same and only the wording
                // differs.
                bool isRetryable = (outcome.Result == ActivationResult.ConnectionError || outcome.Result == ActivationResult.UnknownError);

                var btnRetry = new Button { Text = isRetryable ? "Retry" : "Enter New Key" };
                var btnCancel = new Button { Text = "Cancel" };

                btnRetry.Click += (s, e) => dialog.Close(DialogResult.Retry);
                btnCancel.Click += (s, e) => dialog.Close(DialogResult.Cancel);

                dialog.DefaultButton = btnRetry;
                dialog.AbortButton = btnCancel;

                var btnTable = new TableLayout { Spacing = new Size(10, 0) };
                btnTable.Rows.Add(new TableRow(btnRetry, btnCancel));

                var footer = new TableLayout { Padding = new Padding(20, 10), BackgroundColor = SystemColors.Control };
                footer.Rows.Add(new TableRow(new TableCell(null, true), btnTable));

                dialog.Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items = { new StackLayoutItem(layout, true), new StackLayoutItem(footer, false) }
                };
            }

            // Cancel, Escape and closing the window all give something other than Retry, so the
            // method returns false for them.
            var res = dialog.ShowModal(RhinoEtoApp.MainWindow);
            return res == DialogResult.Retry;
        }

        // ---------------------------------------------------------------
        // 3. Success Popup
        // ---------------------------------------------------------------
        public static void ShowSuccessPopup()
        {
            // The bool result is never read; OK closes with true only to end the modal loop.
            var dialog = new Dialog<bool>
            {
                Title = "Facet - License Validated",
                Resizable = false
            };

            var layout = new TableLayout { Padding = 20, BackgroundColor = Colors.White };
            layout.Rows.Add(new TableRow(new Label { Text = "Facet activated successfully.", Width = 250 }));

            var footer = new TableLayout { Padding = new Padding(20, 10), BackgroundColor = SystemColors.Control };
            var btnOk = new Button { Text = "OK", Width = 80 };
            btnOk.Click += (s, e) => dialog.Close(true);
            dialog.DefaultButton = btnOk;

            footer.Rows.Add(new TableRow(new TableCell(null, true), btnOk));
            dialog.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { new StackLayoutItem(layout, true), new StackLayoutItem(footer, false) }
            };

            dialog.ShowModal(RhinoEtoApp.MainWindow);
        }

        // ---------------------------------------------------------------
        // Private helpers
        // ---------------------------------------------------------------
        private static string DescribeError(ActivationOutcome outcome)
        {
            // The default case covers UnknownError and any other value, appending RawCode or
            // "UNKNOWN" so the text always ends with some code.
            switch (outcome.Result)
            {
                case ActivationResult.DeniedMachine:
                    return "This license key is already permanently locked to another computer.\n\nIf you need to transfer your license to a new computer, please contact support for a hardware reset.";
                case ActivationResult.InvalidKey:
                    return "The license key is invalid or inactive. Please ensure you copied it correctly.";
                case ActivationResult.ConnectionError:
                    return "Could not reach the license server.\n\nIf you're on a corporate network, please check that outbound access to api.keygen.sh is allowed.";
                default:
                    return "An unexpected error occurred while verifying the license. Please reach out to support with the diagnostic code below:\n\n" + (outcome.RawCode ?? "UNKNOWN");
            }
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // On macOS the open command hands the URL to its default handler; elsewhere shell
                // execution lets the operating system choose the handler for both web and mailto
                // addresses.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    System.Diagnostics.Process.Start("open", url);
                }
                else
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
            }
            catch
            {
                // When launching fails the address is copied to the clipboard so the user can
                // paste it; a clipboard failure is ignored as well, so OpenUrl never throws into
                // the click handlers.
                try { Clipboard.Instance.Text = url; } catch { }
            }
        }
    }
}
