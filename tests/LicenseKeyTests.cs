using System;
using System.Security.Cryptography;
using PathwayToMiririx.Licensing;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>
    /// The offline key check, through its own code, with a key pair the test makes itself: the
    /// shipped public key is never used and no key is made for it.
    /// </summary>
    public class LicenseKeyTests
    {
        static readonly ECDsa Issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        static readonly string Public = Convert.ToBase64String(Issuer.ExportSubjectPublicKeyInfo());
        static readonly DateTime Day = new DateTime(2026, 3, 14, 0, 0, 0, DateTimeKind.Utc);

        static string Key(byte[] payload) => LicenseKey.Format(payload,
            Issuer.SignData(LicenseKey.SignedData(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        static string Key(LicenseKey.Edition e, uint serial) => Key(LicenseKey.Payload(e, serial, Day));

        [Fact]
        public void AKeyWrittenTheWayFormatWritesItIsValidWithItsEditionSerialAndDate()
        {
            var info = LicenseKey.Check(Key(LicenseKey.Edition.Supporter, 0x01020304), Public);
            Assert.True(info.Valid, info.Problem);
            Assert.Equal(LicenseKey.Edition.Supporter, info.Edition);
            Assert.Equal(0x01020304u, info.Serial);
            Assert.Equal(Day, info.Issued);
        }

        [Fact]
        public void EachFaultFailsWithItsOwnReason()
        {
            string key = Key(LicenseKey.Edition.Full, 7);
            // A letter in the signature part changed to another letter of the alphabet.
            int at = key.Length - 20;
            if (key[at] == '-') at--;
            string changed = key[..at] + (key[at] == 'A' ? 'B' : 'A') + key[(at + 1)..];
            Assert.Equal("signature does not match", LicenseKey.Check(changed, Public).Problem);
            Assert.Equal("wrong length or letters", LicenseKey.Check(key[..^6], Public).Problem);
            Assert.Equal("wrong length or letters", LicenseKey.Check(key[..at] + 'U' + key[(at + 1)..], Public).Problem);
            Assert.Equal("empty", LicenseKey.Check("  ", Public).Problem);
            var payload = LicenseKey.Payload(LicenseKey.Edition.Full, 7, Day);
            payload[0] = 2;
            Assert.Equal("unknown format", LicenseKey.Check(Key(payload), Public).Problem);
            // The shipped public key does not accept a key of the test's own pair.
            Assert.False(LicenseKey.Check(key).Valid);
        }

        [Fact]
        public void ARevokedSerialFailsButStillReportsWhatItWas()
        {
            string key = Key(LicenseKey.Edition.Press, 99);
            LicenseKey.Revoked.Add(99);
            try
            {
                var info = LicenseKey.Check(key, Public);
                Assert.False(info.Valid);
                Assert.Equal("this key has been withdrawn", info.Problem);
                Assert.Equal(LicenseKey.Edition.Press, info.Edition);
                Assert.Equal(99u, info.Serial);
            }
            finally { LicenseKey.Revoked.Remove(99); }
        }

        [Fact]
        public void LettersMistakenForDigitsDashesSpacesAndCaseAreForgiven()
        {
            // Signatures differ each time: one holding both a 1 and a 0 shows the rule.
            string key, body;
            do { key = Key(LicenseKey.Edition.Tester, 12345); body = key["MIRIRIX".Length..]; }
            while (!body.Contains('1') || !body.Contains('0'));
            // 1 read as I or L and 0 read as O; the dashes moved to spaces; all lower case.
            string typed = "miririx " + body.Replace('1', 'L').Replace('0', 'O').Replace("-", " ").ToLowerInvariant();
            var info = LicenseKey.Check(typed, Public);
            Assert.True(info.Valid, info.Problem);
            Assert.Equal(12345u, info.Serial);
            Assert.True(LicenseKey.Check(key.Replace("-", ""), Public).Valid);
        }
    }
}

namespace Miririx.Tests
{
    /// <summary>The licence job: keys in the key file that the shipped public key refuses leave the game the demo.</summary>
    public class LicenceJobTests
    {
        [Fact]
        public void RefusedKeysAreLoggedWithTheirReasonAndTheGameStaysTheDemo()
        {
            using var run = new GameRun().Settled();
            // A key of the test's own pair, written as Format writes it, and a line that is no key.
            using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            var payload = PathwayToMiririx.Licensing.LicenseKey.Payload(PathwayToMiririx.Licensing.LicenseKey.Edition.Full, 1, System.DateTime.UtcNow);
            var sig = other.SignData(PathwayToMiririx.Licensing.LicenseKey.SignedData(payload),
                System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            System.IO.File.WriteAllLines(run.File("Licence Key.txt"),
                new[] { PathwayToMiririx.Licensing.LicenseKey.Format(payload, sig), "", "MIRIRIX-1234-5678" });
            run.Play("until [SPLASH] SplashController.Start fired;wait 3;Down;wait 1;Down;until [SCENE] loaded StartMenu;wait 3");
            Assert.Contains("not accepted: signature does not match", run.Output);
            Assert.Contains("not accepted: wrong length or letters", run.Output);
            Assert.Contains("[EDITION] demo", run.Output);
            Assert.DoesNotContain("[EDITION] full version", run.Output);
        }
    }
}
