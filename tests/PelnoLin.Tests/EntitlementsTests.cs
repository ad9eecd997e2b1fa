/*
 * Exercises Entitlements and LicenseGuard by replacing AuthHostBridge hooks with lambdas that
 * control the upgrade dialog, the secure clock, the network state and the licensed flag. Each test
 * starts signed out and may call SignIn from the AuthTest base to get an account without a paid
 * tier. It then asserts the deny reason, mode or result at each step. Each hook is set before the
 * call whose result it should change.
 */
using System;
using System.Collections.Generic;
using PelnoLin.Licensing;
using RegionToolkit;
using RegionToolkit.Licensing;
using Xunit;

namespace PelnoLin.Tests
{
    /// <summary>Entitlements and LicenseGuard, with nobody signed in and with the stand-in's free user.</summary>
    public class EntitlementsTests : AuthTest
    {
        [Fact]
        public void ChecksDenyNobodyAndTheFreeUserAndRequireShowsTheUpgradeDialog()
        {
            var dialogs = new List<string>();
            // Each dialog is recorded as feature:reason, so the last assertion can show that only
            // Require raised one, and Check, Has and SilentRequire did not.
            AuthHostBridge.ShowUpgradeDialog = (feature, why) => dialogs.Add(feature + ":" + why);
            Assert.False(Entitlements.Check(Feature.BatchPrint, out var reason));
            Assert.Equal(Entitlements.DenyReason.NotLoggedIn, reason);

            // Before this call nobody is signed in, so the reason is NotLoggedIn. Afterwards the
            // account exists without a tier, so the reason becomes NoFeatureTier.
            SignIn();
            Assert.False(Entitlements.IsPaidUser());
            Assert.False(Entitlements.Check(Feature.BatchPrint, out reason));
            Assert.Equal(Entitlements.DenyReason.NoFeatureTier, reason);
            Assert.False(Entitlements.Has(Feature.JoinLine));
            Assert.False(Entitlements.SilentRequire(Feature.JoinLine));
            Assert.Empty(dialogs);
            // This is the first call expected to add a dialog; the list was still empty after
            // SilentRequire.
            Assert.False(Entitlements.Require(Feature.RegionTools));
            Assert.Equal(new[] { "RegionTools:NoFeatureTier" }, dialogs);
            // NoFeatureTier is a user-side denial, while ClockTampered counts as environmental.
            Assert.False(Entitlements.IsEnvironmentalIssue(reason));
            Assert.True(Entitlements.IsEnvironmentalIssue(Entitlements.DenyReason.ClockTampered));
        }

        [Fact]
        public void TamperedClockAndAPassedExpiryAreDenied()
        {
            SignIn();
            // A secure time of DateTime.MaxValue is expected to read as a tampered clock rather
            // than as a passed expiry.
            AuthHostBridge.GetLocalSecureTime = () => DateTime.MaxValue;
            Assert.False(Entitlements.Check(Feature.BatchPrint, out var reason));
            Assert.Equal(Entitlements.DenyReason.ClockTampered, reason);
            // A time two hundred years ahead is instead expected to fall past the account's
            // expiry.
            AuthHostBridge.GetLocalSecureTime = () => DateTime.Now.AddYears(200);
            Assert.False(Entitlements.Check(Feature.BatchPrint, out reason));
            Assert.Equal(Entitlements.DenyReason.AccountExpired, reason);
        }

        [Fact]
        public void EffectiveModeFollowsTheNetworkForNobodyAndStaysOnlineForTheFreeUser()
        {
            // With no hook replaced and nobody signed in, the mode is Online.
            Assert.Equal(Entitlements.Mode.Online, Entitlements.EffectiveMode());
            AuthHostBridge.IsOnline = () => false;
            // While offline, an expired token on disk still leaves a signed-out user in
            // NotLoggedInOffline.
            SaveExpiredOfflineToken();
            Assert.Equal(Entitlements.Mode.NotLoggedInOffline, Entitlements.EffectiveMode());
            // OfflineTokenExpired and OfflineNoLicense are for paid users, whom only the real server makes.
            SignIn();
            Assert.Equal(Entitlements.Mode.Online, Entitlements.EffectiveMode());
        }

        [Fact]
        public void CheckpointDeniesWhileNothingIsLicensed()
        {
            // Both hooks follow the live signed-in state, so LicenseGuard sees the free account's
            // unpaid flag and its expiry.
            AuthHostBridge.IsLicensedFlag = Entitlements.IsPaidUser;
            AuthHostBridge.CachedExpireDate = () => AuthService.CurrentUser?.ExpireDate;
            SignIn();
            // Every 50th call is a full verification, the others quick ones.
            for (int i = 0; i < 50; i++) Assert.False(LicenseGuard.Checkpoint(Feature.BatchPrint.ToString()));
        }
    }
}
