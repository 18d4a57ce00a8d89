/*
 * Tests desktop sign-in against a local services process. AccountStandIn is an xUnit class
 * fixture: it uses reflection to point VendorService.Url at a free local URL and
 * DesktopAccount.AccountDirectory at a temp folder, then starts the process. The tests read the
 * one-time code that the process writes into its data folder and feed it back through DesktopApi.
 * The fixture rewrites static fields, so the test class joins the "vendor services" collection,
 * and xUnit does not run tests of one collection in parallel with each other.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    /// <summary>
    /// One services stand-in on a free 127.0.0.1 port with its own data folder; VendorService.Url
    /// and the account folder of this test process point at it and at a temp folder.
    /// </summary>
    public sealed class AccountStandIn : IDisposable {
        internal readonly string Data = TestSupport.TempFolder(), Url;
        Process process;
        public AccountStandIn() {
            Url = TestSupport.FreeUrl();
            typeof(VendorService).GetField("Url", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Url);
            typeof(DesktopAccount).GetField("AccountDirectory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, TestSupport.TempFolder());
            Start();
        }
        /// <summary>
        /// Starts the process on the same Url and Data and replaces the handle held in process.
        /// </summary>
        internal void Start() { process = TestSupport.StartServices(Url, Data); }
        /// <summary>
        /// Waits for exit after the kill, so nothing of the old process still runs when Start is
        /// called again.
        /// </summary>
        internal void Stop() { process.Kill(); process.WaitForExit(); }
        /// <summary>The last code the stand-in issued for the address (it writes them to account-codes.txt).</summary>
        internal string CodeFor(string address) { return File.ReadAllLines(Path.Combine(Data, "account-codes.txt")).Last(l => l.StartsWith(address + " ")).Split(' ')[1]; }
        internal DesktopSession SignIn(string address) {
            string challenge, verifier, error; DateTime retry;
            Assert.True(DesktopApi.SendCode(address, out challenge, out verifier, out retry, out error), error);
            var session = DesktopApi.Register(challenge, CodeFor(address), verifier, true, out error);
            Assert.True(session != null, error); return session;
        }
        /// <summary>
        /// Kill throws when the process has already exited, and the catch keeps that from failing
        /// fixture disposal.
        /// </summary>
        public void Dispose() { try { Stop(); } catch { } }
    }

    /// <summary>
    /// Marker class for the collection name used by the [Collection] attribute below.
    /// </summary>
    [CollectionDefinition("vendor services")] public class VendorServicesCollection { }

    [Collection("vendor services")]
    public class AccountTests : IClassFixture<AccountStandIn> {
        readonly AccountStandIn services;
        /// <summary>
        /// xUnit passes in the single AccountStandIn it creates for this class.
        /// </summary>
        public AccountTests(AccountStandIn services) { this.services = services; }

        [Fact]
        public async System.Threading.Tasks.Task SignInRoundTripThroughDesktopApi() {
            string address, challenge, verifier, error; DateTime retry;
            Assert.False(DesktopApi.EmailLooksValid("not-an-address", out address));
            Assert.True(DesktopApi.EmailLooksValid("  Round.Trip@Example.com ", out address));
            Assert.Equal("round.trip@example.com", address);
            Assert.True(DesktopApi.SendCode(address, out challenge, out verifier, out retry, out error), error);
            // The challenge must be exactly 64 lowercase hex digits. The retry time must be about
            // a minute ahead; 55 seconds leaves slack for the call itself.
            Assert.Matches("^[a-f0-9]{64}$", challenge);
            Assert.True(retry >= DateTime.UtcNow.AddSeconds(55));
            // Picks a six-digit wrong code that can never equal the issued one.
            string code = services.CodeFor(address), wrong = code == "000000" ? "000001" : "000000";
            // A wrong code, and a new account without consent, are refused by the server with its message.
            Assert.Null(DesktopApi.Register(challenge, wrong, verifier, true, out error)); Assert.Equal("验证码不正确。", error);
            Assert.Null(DesktopApi.Register(challenge, code, verifier, false, out error)); Assert.Contains("同意", error);
            // The right code with another verifier is refused: the code is bound to the challenge sent with it.
            Assert.Null(DesktopApi.Register(challenge, code, DesktopAccount.Verifier(), true, out error)); Assert.NotEmpty(error);
            var session = DesktopApi.Register(challenge, code, verifier, true, out error);
            Assert.True(session != null, error);
            // The masked form keeps the first two characters of the local part, so "round.trip"
            // shows as "ro***".
            Assert.Equal("ro***@example.com", session.user.maskedEmail);
            Assert.True(session.user.registeredAt > 0);
            DesktopApi.SaveSession(session);
            Assert.Equal(session.token, DesktopApi.LoadSession().token);
            SubscriptionSnapshot snapshot;
            Assert.True(DesktopApi.RefreshSubscriptions(session, out snapshot, out error), error);
            // Asks for a website ticket for a profile path. It must come back enabled and carry a
            // verification address.
            var ticket = await DesktopApi.OpenWebsiteTicket(session, "/account/profile?lang=zh", null);
            Assert.True(ticket.enabled);
            Assert.False(string.IsNullOrEmpty(ticket.verificationUri));
            await DesktopApi.Logout(session);
            // ClearSession removes the session file, so LoadSession returns null afterwards.
            DesktopApi.ClearSession();
            Assert.False(File.Exists(DesktopAccount.SessionPath));
            Assert.Null(DesktopApi.LoadSession());
        }

        [Fact]
        public async System.Threading.Tasks.Task SessionFileIsEncryptedAndExpiredOrRevokedSessionsAreDropped() {
            // Each test registers its own address, so sessions are not shared between tests.
            var session = services.SignIn("kept@example.com");
            DesktopApi.SaveSession(session);
            // Reads the stored bytes as text. Neither the token nor the mail domain may appear in
            // it, yet LoadSession still recovers the token.
            var stored = Encoding.UTF8.GetString(File.ReadAllBytes(DesktopAccount.SessionPath));
            Assert.DoesNotContain(session.token, stored); Assert.DoesNotContain("example.com", stored);
            Assert.Equal(session.token, DesktopApi.LoadSession().token);
            // Expired locally: not loaded at all.
            DesktopApi.SaveSession(new DesktopSession { token = session.token, expiresAt = 1, user = session.user });
            Assert.Null(DesktopApi.LoadSession());
            // Revoked on the server: the refresh answers 401 with a message, which drops the session.
            await DesktopApi.Logout(session);
            SubscriptionSnapshot snapshot; string error;
            // RefreshSession reports the revoked session as a failure and returns the server's
            // message.
            Assert.False(DesktopApi.RefreshSession(session, out snapshot, out error));
            Assert.Equal("登录已失效，请重新登录。", error);
            DesktopApi.ClearSession();
        }

        [Fact]
        public void OfflineRefreshKeepsTheSessionUntilTheServiceAnswersAgain() {
            var session = services.SignIn("offline@example.com");
            SubscriptionSnapshot snapshot; string error;
            // With the process gone, the refresh fails with an empty error. This tells an outage
            // apart from the revoked session in the test above, which carries a message.
            services.Stop();
            try {
                Assert.False(DesktopApi.RefreshSession(session, out snapshot, out error));
                Assert.Equal("", error);
            } finally { services.Start(); }
            // The stand-in keeps its sessions across a restart.
            Assert.True(DesktopApi.RefreshSession(session, out snapshot, out error), error);
            // After the reconnect the session still carries its user and the masked address.
            Assert.Equal("of***@example.com", session.user.maskedEmail);
        }
    }
}
