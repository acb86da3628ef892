using System;
using System.Text;
using System.Text.Unicode;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace PathwayToMiririx.Licensing
{
    /// <summary>
    /// A Pathway to Miririx licence key is not a code, it is a signature.
    /// The eight bytes published here say what the key is for: the edition it
    /// unlocks, the serial of who it was given to, and the day the signature was
    /// made. Only the issuer holds the matching private key, so only the issuer
    /// can make keys that the game will accept.
    ///
    /// There is no server: the check runs offline, against the public key shipped here.
    ///
    /// What this does NOT do: stop a motivated person. On a machine that runs
    /// the game the binary can be cut open and this method replaced with one
    /// that always says yes.
    /// </summary>
    public static class LicenseKey
    {
        /// <summary>
        /// Each number is the payload's second byte, so renumbering an edition changes what
        /// existing keys unlock.
        /// </summary>
        public enum Edition { Full = 1, Supporter = 2, Press = 3, Tester = 4 }

        /// <summary>Public half. Safe to publish; can verify, cannot forge.</summary>
        public const string PublicKey =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHN88ar0GgUWZOgpvoU3hoYJ4dWR+GAOL51IG79tc7aCRfIFPqQTTDKQQXXKR0ZKFJYEFLRhQYkxUG8tqsENnBA==";

        /// <summary>
        /// Always the first payload byte. Check rejects any key whose first byte differs, before it
        /// checks the signature.
        /// </summary>
        public const byte FORMAT = 1;
        const string DOMAIN = "PathwayToMiririx/serial/v1";

        // Crockford base32: no I, L, O or U, so a key read aloud or written down
        // is not mixed up with a zero or a one.
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        // payload: fmt(1) edition(1) serial(4) issued(2)  = 8 bytes
        // signature: ECDSA P-256, r||s = 64 bytes          = 72 bytes total
        // as base32 that is ceil(72*8/5) = 116 symbols, printed as 24 groups of 5
        public const int PAYLOAD_BYTES = 8;
        public const int SIGNATURE_BYTES = 64;

        /// <summary>
        /// A serial listed here fails Check even when its signature holds. The set starts empty and
        /// is read on every call.
        /// </summary>
        public static readonly HashSet<uint> Revoked = new(); // the rejection list, if ever needed

        // Day zero of the issued date.
        static readonly DateTime Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public readonly struct Info
        {
            public readonly bool Valid;
            public readonly Edition Edition;
            public readonly uint Serial;
            public readonly DateTime Issued;
            public readonly string Problem;
            public Info(bool v, Edition e, uint s, DateTime d, string p)
            { Valid = v; Edition = e; Serial = s; Issued = d; Problem = p; }
        }

        public static byte[] Payload(Edition e, uint serial, DateTime issued)
        {
            // Days since Epoch, clamped to fit two bytes, so a date before Epoch becomes day 0.
            // Example: issued 2026-02-01 gives 31, stored as 0x00 0x1F.
            var days = Math.Clamp((int)(issued.Date - Epoch).TotalDays, 0, 65535);
            // Serial and days are big-endian, and Check reads them back in the same order. Serial
            // 0x01020304 becomes 01 02 03 04.
            return new byte[]
            {
                FORMAT,
                (byte)e,
                (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial,
                (byte)(days >> 8), (byte)days
            };
        }

        public static byte[] SignedData(byte[] payload)
        {
            // The domain text is signed ahead of the payload, so the issuer and Check must use the
            // same DOMAIN. Changing it makes every issued key fail.
            var dom = Encoding.ASCII.GetBytes(DOMAIN);
            var msg = new byte[dom.Length + payload.Length];
            Buffer.BlockCopy(dom, 0, msg, 0, dom.Length);
            Buffer.BlockCopy(payload, 0, msg, dom.Length, payload.Length);
            return msg;
        }

        public static string Format(byte[] payload, byte[] signature)
        {
            var raw = new byte[payload.Length + signature.Length];
            Buffer.BlockCopy(payload, 0, raw, 0, payload.Length);
            Buffer.BlockCopy(signature, 0, raw, payload.Length, signature.Length);

            var s = Encode(raw);
            var sb = new StringBuilder("MIRIRIX");
            // 72 bytes give 116 symbols: 23 groups of five and a last group of one, each after a
            // dash.
            for (int i = 0; i < s.Length; i += 5) sb.Append('-').Append(s, i, Math.Min(5, s.Length - i));
            return sb.ToString();
        }

        /// <summary>Check a key the player typed, using the shipped public key.</summary>
        public static Info Check(string key) => Check(key, PublicKey);

        /// <summary>Explicit key, for tests and for the issuing tool.</summary>
        public static Info Check(string key, string publicKeyBase64)
        {
            // Any throw, such as from a malformed public key, comes back as a failed Info carrying
            // the exception message.
            try
            {
                if (string.IsNullOrWhiteSpace(key)) return Bad("empty");
                var s = key.Trim().ToUpperInvariant();
                // The seven-letter prefix is dropped before decoding because Decode would read its
                // I's as ones and its other letters as symbols, and add bits. Uppercasing first lets
                // a lower-case key pass.
                if (s.StartsWith("MIRIRIX")) s = s[7..];

                var raw = Decode(s);
                // 116 symbols hold 580 bits, and Decode drops the 4 spare bits, leaving exactly 72
                // bytes. Any other count fails here.
                if (raw == null || raw.Length != PAYLOAD_BYTES + SIGNATURE_BYTES) return Bad("wrong length or letters");

                var payload = new byte[PAYLOAD_BYTES];
                Buffer.BlockCopy(raw, 0, payload, 0, PAYLOAD_BYTES);
                var sig = new byte[SIGNATURE_BYTES];
                Buffer.BlockCopy(raw, PAYLOAD_BYTES, sig, 0, SIGNATURE_BYTES);

                if (payload[0] != FORMAT) return Bad("unknown format");

                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
                // SHA-256 over domain plus payload. The r||s form is what makes the signature
                // exactly 64 bytes.
                if (!ecdsa.VerifyData(SignedData(payload), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return Bad("signature does not match");

                // The fields are read only after the signature holds.
                uint serial = (uint)payload[2] << 24 | (uint)payload[3] << 16 | (uint)payload[4] << 8 | payload[5];
                var when = Epoch.AddDays((payload[6] << 8) | payload[7]);
                var edition = (Edition)payload[1];

                // A withdrawn key still reports its edition, serial and date, but with Valid
                // false.
                if (Revoked.Contains(serial)) return new Info(false, edition, serial, when, "this key has been withdrawn");
                return new Info(true, edition, serial, when, null);
            }
            catch (Exception ex)
            {
                return Bad(ex.Message);
            }
        }

        /// <summary>
        /// Edition 0 is not a named edition, and Issued is Epoch.
        /// </summary>
        static Info Bad(string why) => new(false, 0, 0, Epoch, why);

        // ---------- base32 ----------

        static string Encode(byte[] data)
        {
            // Bits go out most significant first. Only the low bits of buffer are ever read, so
            // bits shifted off the top do not matter.
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (var b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            }
            // 576 bits leave 1 over after 115 symbols. It is padded with four zero bits into the
            // 116th.
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>null if the key contains a letter that is not in the alphabet.</summary>
        static byte[] Decode(string s)
        {
            var outb = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char c in s)
            {
                // This runs after uppercasing, so lower-case i, l and o are mapped too. U is not
                // mapped, so a U fails the key.
                char d = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };   // people mix these up
                // Dashes and spaces may appear anywhere and carry no bits.
                if (d == '-' || char.IsWhiteSpace(d)) continue;
                int v = Alphabet.IndexOf(d);
                if (v < 0) return null;
                buffer = (buffer << 5) | v;
                bits += 5;
                // Fewer than 8 bits left at the end are dropped.
                if (bits >= 8) { outb.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
            }
            return outb.ToArray();
        }
    }
}
