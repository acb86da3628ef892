/*
 * Declares the speech back-end contract, a do-nothing back end and an English number speller.
 * Speech talks through ISpeechBackend. NullBackend accepts every call and ignores it. NumberSpeech
 * turns an int into a word list and passes it, between optional text before and after, to
 * Speech.SayMenuParts as separate parts.
 */
using System.Collections.Generic;

namespace PathwayToMiririx.Accessibility
{
    /// <summary>How a line is spoken: Urgent cuts off what is being said.</summary>
    public enum SpeechPriority { Polite, Urgent }

    /// <summary>The screen-reader output back end that Speech talks through.</summary>
    public interface ISpeechBackend
    {
        void Initialize();
        void Say(string text, SpeechPriority priority);
        void StopAll();
        void SetRate(int rate);
        bool HasScreenReader { get; }
        bool SupportsRate { get; }
    }

    /// <summary>
    /// Every call does nothing, and both flags are false, so code that checks HasScreenReader or
    /// SupportsRate finds nothing to drive here.
    /// </summary>
    public sealed class NullBackend : ISpeechBackend
    {
        public void Initialize() { }
        public void Say(string text, SpeechPriority priority) { }
        public void StopAll() { }
        public void SetRate(int rate) { }
        public bool HasScreenReader => false;
        public bool SupportsRate => false;
    }

    /// <summary>Spells a number out in English words for menu speech.</summary>
    public static class NumberSpeech
    {
        private static readonly string[] Ones = { "zero","one","two","three","four","five","six","seven","eight","nine","ten",
            "eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen" };
        private static readonly string[] Tens = { "","","twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety" };

        /// <summary>
        /// Negatives are spoken as zero. The number is split into millions, thousands and the rest,
        /// and AddUnder1000 spells each group. For example, 1,234,056 gives "one million two
        /// hundred thirty four thousand fifty six", with no "and".
        /// </summary>
        public static List<string> Words(int n)
        {
            var w = new List<string>();
            if (n < 0) n = 0;
            if (n == 0) { w.Add("zero"); return w; }
            if (n >= 1_000_000) { AddUnder1000(w, n / 1_000_000); w.Add("million"); n %= 1_000_000; }
            if (n >= 1_000) { AddUnder1000(w, n / 1_000); w.Add("thousand"); n %= 1_000; }
            if (n > 0) AddUnder1000(w, n);
            return w;
        }
        private static void AddUnder1000(List<string> w, int n)
        {
            // Spells the hundreds first, then the tens and ones. For 315 that is "three hundred",
            // then 15, which is below 20 and read whole from Ones as "fifteen". Tens entries 0 and
            // 1 are never used, because that branch needs n >= 20.
            if (n >= 100) { w.Add(Ones[n / 100]); w.Add("hundred"); n %= 100; }
            if (n >= 20) { w.Add(Tens[n / 10]); n %= 10; if (n > 0) w.Add(Ones[n]); }
            else if (n > 0) w.Add(Ones[n]);
        }

        /// <summary>
        /// A null or empty before or after is left out, and the number always adds at least one
        /// word.
        /// </summary>
        public static void Say(string before, int number, string after, string subtitle)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(before)) parts.Add(before);
            parts.AddRange(Words(number));
            if (!string.IsNullOrEmpty(after)) parts.Add(after);
            Speech.SayMenuParts(parts.ToArray(), subtitle);
        }
    }
}
