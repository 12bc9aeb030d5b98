/*
 * Connection health values, where the default value 0 is Connecting.
 */
namespace EvviRa.MerchantTerminal.Runtime
{
    public enum ConnectionHealth
    {
        Connecting = 0,
        Online = 1,
        Degraded = 2,
        Offline = 3,
        LoginRequired = 4
    }
}
