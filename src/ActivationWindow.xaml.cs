/*
 * Dialog that collects a company name and a 15-character license key for online activation, or
 * re-verifies a key already stored on this PC. The constructor shows the recheck button and
 * prefills the company name only when ActivationService.LoadLocalActivation returns a record. Both
 * button handlers lock all three buttons through SetBusy while awaiting the service. On success
 * they close with DialogResult true, so the caller's ShowDialog returns true. On failure the
 * window stays open and shows the message through ShowError.
 */
using KanalEigenueberwachung.Services;
using System.Windows;
using System.Windows.Controls;
namespace KanalEigenueberwachung
{
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
            ActivationRecord? record = ActivationService.LoadLocalActivation();
            if (record != null)
            {
                RecheckButton.Visibility = Visibility.Visible;
                CompanyNameBox.Text = record.CompanyName;
            }
        }
        private async void RecheckButton_Click(object sender, RoutedEventArgs e)
        {
            // The record is loaded again at click time rather than reused from the constructor; if
            // none is stored, the user is asked to enter a key instead.
            ActivationRecord? record = ActivationService.LoadLocalActivation();
            if (record == null)
            {
                ShowError("Auf diesem PC ist kein Lizenzschlüssel hinterlegt. Bitte Schlüssel eingeben.");
                return;
            }
            SetBusy(true, RecheckButton, "Wird geprüft...");
            VerifyResult result = await ActivationService.VerifyAsync(record);
            // Buttons are unlocked before the result is examined, so the state is restored
            // whatever the outcome.
            SetBusy(false, RecheckButton, "Online prüfen");
            if (result.Status == VerifyStatus.Valid)
            {
                // A valid answer is saved through SpeichereGeprueft with the returned expiry and
                // key type before the dialog closes.
                ActivationService.SpeichereGeprueft(record, result.ExpiresAtUtc, result.KeyType);
                DialogResult = true;
                Close();
                return;
            }
            // Unreachable and Invalid results get different texts; a null Reason is passed to
            // TranslateInvalidReason as an empty string.
            ShowError(result.Status == VerifyStatus.Unreachable
                ? "Der Lizenzserver ist nicht erreichbar. Bitte Internetverbindung prüfen."
                : ActivationService.TranslateInvalidReason(result.Reason ?? "") + " Bitte wenden Sie sich an DrateRa (support@sydato.example) oder geben Sie einen neuen Schlüssel ein.");
        }
        /// <summary>
        /// Disables every action button so a second request cannot start while one runs, but
        /// relabels only the clicked button; starting work also hides any earlier error.
        /// </summary>
        private void SetBusy(bool busy, Button button, string text)
        {
            ActivateButton.IsEnabled = !busy;
            ExitButton.IsEnabled = !busy;
            RecheckButton.IsEnabled = !busy;
            button.Content = text;
            if (busy) ErrorText.Visibility = Visibility.Collapsed;
        }
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            string companyName = CompanyNameBox.Text.Trim();
            // Hyphens and spaces are stripped before the length check, so "ABCDE-FGHIJ-KLMNO"
            // counts as 15 characters.
            string key = LicenseKeyBox.Text.Replace("-", "").Replace(" ", "").Trim();
            if (string.IsNullOrWhiteSpace(companyName))
            {
                ShowError("Bitte geben Sie einen Firmennamen ein.");
                return;
            }
            if (key.Length != 15)
            {
                ShowError("Der Lizenzschlüssel muss genau 15 Zeichen lang sein.");
                return;
            }
            SetBusy(true, ActivateButton, "Wird geprüft...");
            ActivationResult result = await ActivationService.ActivateAsync(key, companyName);
            // On success the buttons stay disabled because the window closes at once.
            if (result.Success)
            {
                DialogResult = true;
                Close();
                return;
            }
            SetBusy(false, ActivateButton, "Aktivieren");
            ShowError(result.ErrorMessage ?? "Aktivierung fehlgeschlagen.");
        }
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult makes ShowDialog return false, and App then shuts the program
            // down.
            DialogResult = false;
            Close();
        }
    }
}
