using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.CyveTor.Server.Logging;

/// <summary>
/// The program's logger factory, set at start, for code that is not built by the container.
/// </summary>
public static class LoggerFactory
{
    public static ILoggerFactory Instance { get; set; } = NullLoggerFactory.Instance;
}
