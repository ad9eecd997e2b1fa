/*
 * Checks how OfflineToken judges the token file in the config folder. A saved expired token counts
 * as expired and not valid, while an unexpired token for another machine counts as neither.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using PelnoLin.Licensing;
using Xunit;

namespace PelnoLin.Tests
{
    public class OfflineTokenTests : AuthTest
    {
        [Fact]
        public void ExpiredSavedTokenIsExpiredAndNotValid()
        {
            // No token has been saved yet, so nothing counts as expired.
            Assert.False(OfflineToken.HasExpiredToken());
            SaveExpiredOfflineToken();
            Assert.True(OfflineToken.HasExpiredToken());
            Assert.False(OfflineToken.IsValid());
        }

        [Fact]
        public void TokenSavedForAnotherMachineIsNotValid()
        {
            // The MachineId differs from this machine's while the expiry is thirty days ahead, so
            // only the machine check can reject the token.
            File.WriteAllText(ConfigFile("BelsabexOfflineToken.json"), JsonConvert.SerializeObject(new
            {
                Token = "offline-token",
                ExpireDate = DateTime.Now.AddDays(30),
                MachineId = "another-machine"
            }));
            Assert.False(OfflineToken.IsValid());
            Assert.False(OfflineToken.HasExpiredToken());
        }
    }
}
