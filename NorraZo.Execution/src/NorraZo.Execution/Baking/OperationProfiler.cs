/*
 * Times named, nestable scopes and summarises them as text. Measure builds a slash-joined path
 * from the enclosing scope's path and the last segment of the given name, then pushes that path.
 * The disposable it returns adds the elapsed Stopwatch ticks and one call to that path's totals on
 * its first disposal, then pops the stack. Scopes need to be disposed in reverse order of opening,
 * because the pop removes whatever path is on top. BuildReport lists every path sorted by total
 * time, with its share, call count and average.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace NorraZo.Execution.Baking
{
    /// <summary>
    /// Small instrumentation helper for operation timings.
    /// Intended for focused baking diagnostics without pulling in a third-party profiler dependency.
    /// </summary>
    public sealed class OperationProfiler
    {
        /// <summary>
        /// Totals are keyed by full scope path using ordinal comparison. metricOrder records the
        /// order in which paths were first seen, and GetSortedEntries iterates it.
        /// </summary>
        private readonly Dictionary<string, ProfileMetric> metrics =
            new Dictionary<string, ProfileMetric>(StringComparer.Ordinal);
        private readonly List<string> metricOrder = new List<string>();
        private readonly Stack<string> scopeStack = new Stack<string>();
        /// <summary>
        /// The report's total is wall time since this profiler was created, not the sum of its
        /// scopes.
        /// </summary>
        private readonly long startTimestamp = Stopwatch.GetTimestamp();

        public IDisposable Measure(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Profile scope name is required.", nameof(name));
            }

            // Only the last segment of the name is kept. At top level, "baking/linear
            // stepper/build sequence" records as "build sequence"; inside a scope "outer", it
            // records as "outer/build sequence".
            string leafName = GetLeafName(name);
            string path = scopeStack.Count == 0
                ? leafName
                : scopeStack.Peek() + "/" + leafName;

            scopeStack.Push(path);
            return new Scope(this, path);
        }

        public string BuildReport(string title)
        {
            var builder = new StringBuilder();
            builder.AppendLine(title);

            if (metrics.Count == 0)
            {
                builder.Append("No profiling samples recorded.");
                return builder.ToString();
            }

            // Nested paths are counted inside their parents as well, so the percentages can add up
            // to more than 100%.
            double totalMilliseconds = (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;

            builder.Append("Total measured time: ");
            builder.AppendLine(FormatMilliseconds(totalMilliseconds));

            var entries = GetSortedEntries(totalMilliseconds);
            foreach (var entry in entries)
            {
                builder.Append("- ");
                builder.Append(FormatPercentage(entry.PercentOfTotal));
                builder.Append(", count=");
                builder.Append(entry.Metric.Count.ToString(CultureInfo.InvariantCulture));
                builder.Append(", avg=");
                // Every stored metric has a count of at least one, because an entry is created
                // only when a scope completes.
                builder.Append(FormatMilliseconds(entry.Metric.ElapsedMilliseconds / entry.Metric.Count));
                builder.Append(" | ");
                builder.Append(entry.Key);
                builder.Append(": ");
                builder.AppendLine(FormatMilliseconds(entry.Metric.ElapsedMilliseconds));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Called from Scope.Dispose. It adds to the totals and then pops the top path, which
        /// belongs to this scope only when scopes close in nesting order.
        /// </summary>
        private void CompleteScope(string path, long elapsedTicks)
        {
            if (!metrics.TryGetValue(path, out ProfileMetric metric))
            {
                metric = new ProfileMetric();
                metrics[path] = metric;
                metricOrder.Add(path);
            }

            metric.ElapsedTicks += elapsedTicks;
            metric.Count++;

            if (scopeStack.Count > 0)
            {
                scopeStack.Pop();
            }
        }

        private static string FormatMilliseconds(double value)
        {
            return value.ToString("0.### ms", CultureInfo.InvariantCulture);
        }

        private static string FormatPercentage(double value)
        {
            return value.ToString("0.##%", CultureInfo.InvariantCulture);
        }

        private IReadOnlyList<SortedEntry> GetSortedEntries(double totalMilliseconds)
        {
            var entries = new List<SortedEntry>(metricOrder.Count);
            foreach (string key in metricOrder)
            {
                ProfileMetric metric = metrics[key];
                // A near-zero total gives 0% instead of dividing by it.
                double percentOfTotal = totalMilliseconds <= 1e-12
                    ? 0.0
                    : metric.ElapsedMilliseconds / totalMilliseconds;
                entries.Add(new SortedEntry(key, metric, percentOfTotal));
            }

            // Sorted by total time descending, with ties broken by ordinal path.
            entries.Sort((left, right) =>
            {
                int comparison = right.Metric.ElapsedMilliseconds.CompareTo(left.Metric.ElapsedMilliseconds);
                if (comparison != 0)
                {
                    return comparison;
                }

                return string.CompareOrdinal(left.Key, right.Key);
            });

            return entries;
        }

        private static string GetLeafName(string name)
        {
            int separatorIndex = name.LastIndexOf('/');
            return separatorIndex >= 0
                ? name.Substring(separatorIndex + 1)
                : name;
        }

        private sealed class Scope : IDisposable
        {
            private readonly OperationProfiler profiler;
            private readonly string path;
            private readonly long startTimestamp;
            private bool disposed;

            public Scope(OperationProfiler profiler, string path)
            {
                this.profiler = profiler;
                this.path = path;
                this.startTimestamp = Stopwatch.GetTimestamp();
            }

            /// <summary>
            /// The disposed flag makes a second Dispose do nothing, so time is not counted twice
            /// and the stack is not popped twice.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                long elapsedTicks = Stopwatch.GetTimestamp() - startTimestamp;
                profiler.CompleteScope(path, elapsedTicks);
            }
        }

        private sealed class ProfileMetric
        {
            public long ElapsedTicks { get; set; }

            public int Count { get; set; }

            public double ElapsedMilliseconds
            {
                // Stopwatch.Frequency is ticks per second, so ticks × 1000 / Frequency gives
                // milliseconds.
                get { return ElapsedTicks * 1000.0 / Stopwatch.Frequency; }
            }
        }

        private sealed class SortedEntry
        {
            public SortedEntry(string key, ProfileMetric metric, double percentOfTotal)
            {
                Key = key;
                Metric = metric;
                PercentOfTotal = percentOfTotal;
            }

            public string Key { get; }

            public ProfileMetric Metric { get; }

            public double PercentOfTotal { get; }
        }
    }
}
