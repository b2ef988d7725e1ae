using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Hangshot;

/// <summary>
/// Whether Hangshot opens when you sign in. Store builds let Windows do it; everything else
/// writes the per-user Run key, which Task Manager has shown under Startup since Windows 8.
/// </summary>
internal static class StartupRegistration
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The AppxManifest StartupTask declaration. Change it in both places.</summary>
    private const string TaskId = "HangshotStartup";

    /// <summary>Quoted so an install path with a space launches the right file.</summary>
    private static string Command => $"\"{Environment.ProcessPath}\"";

    public static bool IsEnabled
    {
        get
        {
            if (Packaged.IsStore)
                try
                {
                    // Blocks the calling thread until the WinRT lookup completes; any failure is
                    // logged and reported as off.
                    var state = StartupTask.GetAsync(TaskId).AsTask().GetAwaiter().GetResult().State;
                    // A policy-enabled task also counts as on, so the menu shows it checked even
                    // though the user cannot turn it off here.
                    return state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
                }
                catch (Exception e)
                {
                    Log.Write($"Startup task: {e.Message}");
                    return false;
                }

            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // Only a string value counts as enabled; a value of another type under the same name
            // reads as off.
            return key?.GetValue("Hangshot") is string;
        }
    }

    public static void Toggle()
    {
        try
        {
            if (Packaged.IsStore)
            {
                var task = StartupTask.GetAsync(TaskId).AsTask().GetAwaiter().GetResult();
                // EnabledByPolicy and the disabled states all take the enable path, so only a
                // plain Enabled task is turned off. A policy-enabled answer counts as on, as
                // IsEnabled reads it.
                if (task.State == StartupTaskState.Enabled)
                    task.Disable();
                else if (task.RequestEnableAsync().AsTask().GetAwaiter().GetResult()
                         is not (StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy))
                    throw new InvalidOperationException(Loc.L(
                        "Windows has it turned off. Turn Hangshot back on in Settings, Apps, Startup.",
                        "Windows lo tiene desactivado. Vuelve a activar Hangshot en Configuración, Aplicaciones, Inicio.",
                        "Windows l’a désactivé. Réactivez Hangshot dans Paramètres, Applications, Démarrage."));
                return;
            }

            // CreateSubKey rather than OpenSubKey, so the Run key is made when missing and opened
            // writable.
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            // The registry is read again here, so the toggle follows what is stored now rather
            // than any cached state.
            if (IsEnabled)
                key.DeleteValue("Hangshot", throwOnMissingValue: false);
            else
                key.SetValue("Hangshot", Command);
        }
        catch (Exception e)
        {
            // Both the Store and the registry path end here on failure, with the localized reason
            // followed by the exception text.
            System.Windows.MessageBox.Show(
                $"{Loc.L(
                    "Could not change the sign-in setting.",
                    "No se pudo cambiar el inicio de sesión.",
                    "Impossible de modifier le lancement à la connexion.")}\n\n{e.Message}",
                "Hangshot",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }
}
