/*
 * Tests the licensing helpers without a server. They cover an AES string round trip, which
 * validation results count as continuable, the lock that LicenseSession holds on
 * LicenseValidator.SyncRoot, and the settings file that SaveLicenseKey writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenroRix.PlanaryAutoCAD.Common.Licensing;
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;
using StringDecoding;
using Xunit;
using RenroRix.PlanaryAutoCAD.Common;

namespace RenroRix.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void StringCipherRoundTrips()
        {
            string secret = StringCipher.EncryptToBase64(StringCipher.DefaultKey, "valid through 2027");

            // Proves the cipher changed the text before the round trip restores it.
            Assert.NotEqual("valid through 2027", secret);
            Assert.Equal("valid through 2027", StringCipher.DecryptFromBase64(StringCipher.DefaultKey, secret));
        }

        [Fact]
        public void OnlyExpiredAndSeatLimitStatusesAreContinuable()
        {
            // Enum.GetValues returns the values in numeric order and Where keeps that order, so
            // the expected string also fixes the relative order of the three values.
            var continuable = Enum.GetValues(typeof(LicenseValidationResult)).Cast<LicenseValidationResult>().Where(LicenseValidationResultHelper.IsContinuable);

            Assert.Equal("LicenseExpired MaxSeatsLimitReached MaxFloatingSeatsLimitReached", string.Join(" ", continuable));
        }

        [Fact]
        public void ALicenseSessionKeepsOtherValidationsOut()
        {
            LicenseSession.Begin();
            // Tried from another thread, because Monitor is re-entrant and the thread that began
            // the session would always get in.
            bool enteredDuring = Task.Run(() => Monitor.TryEnter(LicenseValidator.SyncRoot)).Result;
            LicenseSession.End();
            // The thread that enters must also exit, so the lock is not left held for later tests.
            bool enteredAfter = Task.Run(() =>
            {
                bool entered = Monitor.TryEnter(LicenseValidator.SyncRoot);
                Monitor.Exit(LicenseValidator.SyncRoot);
                return entered;
            }).Result;

            Assert.False(enteredDuring);
            Assert.True(enteredAfter);
        }

        [Fact]
        public void SaveLicenseKeyWritesThePerUserSettingsFile()
        {
            new LicenseService("product", "1.0.0", "2025").SaveLicenseKey("KEY-1");

            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.꽨(), StringTable.꽘(), StringTable.꼁());
            // The exact text rules out indentation and any other fields in the file.
            Assert.Equal("{\"LicenseKey\":\"KEY-1\"}", File.ReadAllText(file));
        }
    }
}
