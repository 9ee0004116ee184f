using System.Collections.Concurrent;
using System.Diagnostics;

namespace AutoStack;

/// <summary>
/// Tempi per voce sommati fra i thread, scritti su stderr da Dump. Come il profilo per fasi di
/// StackPipeline, attivo solo con AUTOSTACK_PROFILE=1.
/// </summary>
public static class Prof
{
    private static readonly bool Enabled = Environment.GetEnvironmentVariable("AUTOSTACK_PROFILE") == "1";
    private static readonly ConcurrentDictionary<string, long> Ticks = new();

    public static Scope Time(string name) => new(Enabled ? name : null);

    /// <summary>Scrive i totali della fase e li azzera.</summary>
    public static void Dump(string stage)
    {
        if (!Enabled) return;
        foreach (var kv in Ticks.OrderByDescending(kv => kv.Value))
            Console.Error.WriteLine($"[profilo] {stage}: {kv.Key,-26} {Stopwatch.GetElapsedTime(0, kv.Value).TotalSeconds,7:0.00} s");
        Ticks.Clear();
    }

    public readonly struct Scope : IDisposable
    {
        private readonly string? name;
        private readonly long start;

        internal Scope(string? name)
        {
            this.name = name;
            start = name is null ? 0 : Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            if (name is null) return;
            long elapsed = Stopwatch.GetTimestamp() - start;
            Ticks.AddOrUpdate(name, elapsed, (_, t) => t + elapsed);
        }
    }
}
