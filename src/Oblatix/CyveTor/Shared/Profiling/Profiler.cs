using System.Diagnostics;
using Microsoft.Extensions.Logging;
using LoggerFactory = Oblatix.CyveTor.Server.Logging.LoggerFactory;

namespace Oblatix.CyveTor.Shared.Profiling;

/// <summary>
/// Times a piece of work and logs its duration at Debug level when disposed.
/// </summary>
public static class Profiler
{
    public static IDisposable Task(string name, object? data = null) => new ProfilerTask(name, data);

    private sealed class ProfilerTask(string name, object? data) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() =>
            LoggerFactory.Instance.CreateLogger(typeof(Profiler)).LogDebug("{task} {data} took {ms} ms.", name, data, _stopwatch.ElapsedMilliseconds);
    }
}
