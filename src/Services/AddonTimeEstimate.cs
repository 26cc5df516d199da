/*
 * Turns elapsed time and percent complete into a remaining-time estimate, averaging the progress
 * rate over up to nine samples kept at least a second apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalreTra.App.Services {
    internal sealed class AddonTimeEstimate {
        private readonly Queue<(double At, double Percent)> samples = new();
        internal TimeSpan? Observe(TimeSpan elapsed, double percent) {
            var now = elapsed.TotalSeconds;
            // Calls under a second after the last sample store nothing.
            if (samples.Count == 0 || now - samples.Last().At >= 1) samples.Enqueue((now, percent));
            while (samples.Count > 9) samples.Dequeue();
            if (now < 6 || percent < 2 || percent >= 100 || samples.Count < 5) return null;
            var points = samples.ToArray();
            // Each rate is percent per second between consecutive samples; with up to 9 samples
            // there are at most 8 rates.
            var rates = points.Zip(points.Skip(1), (previous, next) => (next.Percent - previous.Percent) / (next.At - previous.At)).ToArray();
            var average = rates.Average();
            // Stalled or falling progress over the last three intervals gives no estimate.
            if (rates.TakeLast(3).All(rate => rate <= 0) || average <= 0) return null;
            var deviation = Math.Sqrt(rates.Average(rate => Math.Pow(rate - average, 2)));
            var remaining = (100 - percent) / average;
            // Example: an average of 2 percent per second with deviation 1 (ratio 0.5) at 40
            // percent gives 30 seconds; noisier rates or an hour or more give null.
            return deviation / average <= 0.75 && remaining > 0 && remaining < 3600 ? TimeSpan.FromSeconds(remaining) : null;
        }
    }
}
