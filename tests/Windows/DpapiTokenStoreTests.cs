/*
 * Checks that DpapiTokenStore writes session tokens unreadable in plain text and reads them back
 * only with the same device id, after a restart.
 */
using System.Text;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Windows.Security;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Windows;

public class DpapiTokenStoreTests
{
    [Fact]
    public void SessionSurvivesRestartOnlyForItsDevice()
    {
        string dir = Path.Combine(Path.GetTempPath(), "win-token-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(dir, "session.dat");
        try
        {
            new DpapiTokenStore(file, "windows-device-a").Save(new SessionTokens { UserId = 7, MerchantId = 3, AccessToken = "access-secret", RefreshToken = "refresh-secret" });
            // The raw file must not contain the access token as UTF-8 text.
            Assert.DoesNotContain("access-secret", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

            // A new store on the same file and device id stands in for a restarted program.
            var restarted = new DpapiTokenStore(file, "windows-device-a");
            Assert.Equal("refresh-secret", restarted.Load()!.RefreshToken);
            // Another device id gets null from the same file.
            Assert.Null(new DpapiTokenStore(file, "windows-device-b").Load());
        }
        finally { Directory.Delete(dir, true); }
    }
}
