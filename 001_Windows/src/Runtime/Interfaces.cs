/*
 * Declares a startup registration contract whose Apply takes the desired enabled state.
 */
namespace EvviRa.MerchantTerminal.Windows.Runtime;

public interface IWindowsStartupRegistration
{
    bool Apply(bool enabled);
}
