/*
 * Builds fixed per-user paths under the local application data folder for state, session token,
 * device id and diagnostics log, creating the folder first. The device id itself is read or
 * generated through DeviceIdentityStore only when LoadOrCreateDeviceId is called.
 */
using EvviRa.MerchantTerminal.Persistence;

namespace EvviRa.MerchantTerminal.Windows.Persistence;

public sealed class AppPaths
{
    public AppPaths()
    {
        Root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvviRa", "MerchantTerminal");
        // Creating the folder here means every path below points into an existing directory.
        System.IO.Directory.CreateDirectory(Root);
        StateFile = System.IO.Path.Combine(Root, "state.json");
        TokenFile = System.IO.Path.Combine(Root, "session.dat");
        DeviceFile = System.IO.Path.Combine(Root, "device.id");
        DiagnosticLog = System.IO.Path.Combine(Root, "diagnostics.log");
    }

    public string Root { get; private set; }
    public string StateFile { get; private set; }
    public string TokenFile { get; private set; }
    public string DeviceFile { get; private set; }
    public string DiagnosticLog { get; private set; }

    public string LoadOrCreateDeviceId()
    {
        return new DeviceIdentityStore(DeviceFile).LoadOrCreate();
    }
}
