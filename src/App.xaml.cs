/*
 * Gates startup on a license check before the main window opens. A stored activation is verified
 * online. A valid answer refreshes it through SpeichereGeprueft, and an invalid answer other than
 * "expired" clears it and shows a warning. Any other answer keeps the record unless Gesperrt
 * reports it, in which case a warning is shown instead. Whenever no usable record remains,
 * ActivationWindow is shown modally, and the app shuts down unless it returns true.
 */
using System.Windows;
using KanalEigenueberwachung.Services;
namespace KanalEigenueberwachung
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // OnExplicitShutdown keeps the process alive while message boxes and the activation
            // dialog open and close before any main window exists; with the default mode, closing
            // the dialog would end the application.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ActivationRecord? record = ActivationService.LoadLocalActivation();
            if (record != null)
            {
                VerifyResult result = await ActivationService.VerifyAsync(record);
                if (result.Status == VerifyStatus.Valid)
                {
                    record = ActivationService.SpeichereGeprueft(record, result.ExpiresAtUtc, result.KeyType);
                }
                else if (result.Status == VerifyStatus.Invalid && result.Reason != "expired")
                {
                    ActivationService.ClearLocalActivation();
                    MessageBox.Show(
                        "Ihre Lizenz ist nicht mehr gültig:\n" + ActivationService.TranslateInvalidReason(result.Reason ?? "") +
                        "\n\nBitte verlängern Sie die Lizenz oder geben Sie einen neuen Schlüssel ein.",
                        "Kanal Eigenüberwachung – Lizenz ungültig", MessageBoxButton.OK, MessageBoxImage.Warning);
                    record = null;
                }
                else
                {
                    // This branch covers Unreachable and the "expired" Invalid case; only the
                    // Invalid case passes through VerankereAblauf, so an unreachable server leaves
                    // the record unchanged before Gesperrt is asked.
                    if (result.Status == VerifyStatus.Invalid)
                        record = ActivationService.VerankereAblauf(record);
                    if (ActivationService.Gesperrt(record))
                    {
                        MessageBox.Show(
                            $"Ihre Lizenz ist am {ActivationService.AblaufdatumText(record)} abgelaufen und die Nachlaufzeit von {3} Tagen ist vorbei.\n\n" +
                            "Das Programm kann erst wieder genutzt werden, wenn die Lizenz verlängert wurde (danach im nächsten Fenster \"Online prüfen\") oder ein neuer Lizenzschlüssel eingegeben wird.",
                            "Kanal Eigenüberwachung – Lizenz abgelaufen", MessageBoxButton.OK, MessageBoxImage.Warning);
                        record = null;
                    }
                    else
                    {
                        // MerkeZeitpunkt runs only for a record that Gesperrt did not report,
                        // including when the server was unreachable.
                        ActivationService.MerkeZeitpunkt(record);
                    }
                }
            }
            // Both branches above that set record to null lead here to the activation dialog.
            if (record == null)
            {
                ActivationWindow activationWindow = new();
                bool? accepted = activationWindow.ShowDialog();
                if (accepted != true)
                {
                    Shutdown();
                    return;
                }
            }
            MainWindow mainWindow = new();
            MainWindow = mainWindow;
            mainWindow.Show();
            // The mode is switched only after MainWindow is assigned, so closing the main window
            // ends the app from now on.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
    }
}
