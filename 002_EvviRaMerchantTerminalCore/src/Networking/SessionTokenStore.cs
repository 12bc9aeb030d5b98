/*
 * Declares load, save and clear operations for SessionTokens, with no implementation here.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using EvviRa.MerchantTerminal.Contracts;

namespace EvviRa.MerchantTerminal.Networking
{
    public interface ISessionTokenStore
    {
        SessionTokens Load();
        void Save(SessionTokens tokens);
        void Clear();
    }
}
