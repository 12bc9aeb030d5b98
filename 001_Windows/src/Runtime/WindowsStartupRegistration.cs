/*
 * Turns starting with Windows on or off for the current user. It writes or removes a disable flag
 * under the application's preference key, and adds or removes a quoted command line in the user's
 * Run key. Apply reports the outcome as a bool and returns false instead of throwing system
 * exceptions.
 */
using System.IO;
using Microsoft.Win32;

namespace EvviRa.MerchantTerminal.Windows.Runtime;

public sealed class WindowsStartupRegistration : IWindowsStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string PreferenceKeyPath = @"Software\EvviRa\MerchantTerminal";
    private const string ValueName = "JalriRio";
    private const string DisabledValueName = "StartWithWindowsDisabled";

    private readonly string executablePath;

    public WindowsStartupRegistration(string executablePath)
    {
        // Only a rooted path is accepted, because it is written verbatim into the Run command.
        if (string.IsNullOrWhiteSpace(executablePath) || !Path.IsPathRooted(executablePath))
        {
            throw new ArgumentException("Executable path must be absolute.", nameof(executablePath));
        }

        this.executablePath = executablePath;
    }

    public bool Apply(bool enabled)
    {
        try
        {
            // The preference is updated first. If the Run key then cannot be opened, Apply returns
            // false with the preference already changed.
            using var preferences = Registry.CurrentUser.CreateSubKey(PreferenceKeyPath, writable: true);
            if (preferences is null)
            {
                return false;
            }

            if (enabled)
            {
                preferences.DeleteValue(DisabledValueName, throwOnMissingValue: false);
            }
            else
            {
                preferences.SetValue(DisabledValueName, 1, RegistryValueKind.DWord);
            }

            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (runKey is null)
            {
                return false;
            }

            if (enabled)
            {
                // The path is quoted so that spaces in it stay inside one argument; the autostart
                // flag follows it.
                runKey.SetValue(ValueName, "\"" + executablePath + "\" --autostart", RegistryValueKind.String);
            }
            else
            {
                runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (SystemException)
        {
            // The handlers above all catch types derived from SystemException, and this one turns
            // every remaining system exception into false as well.
            return false;
        }
    }
}
