using Microsoft.Extensions.Logging;
using LoggerFactory = Oblatix.CyveTor.Server.Logging.LoggerFactory;

namespace Oblatix.CyveTor.Shared.Logging;

public static class ApplicationLog
{
    /// <summary>
    /// A logger is made on each use from the shared factory, all under the category "CyveTor".
    /// </summary>
    private static ILogger Logger => LoggerFactory.Instance.CreateLogger("CyveTor");

    /// <summary>
    /// The message is an argument, not the template, so braces in it are not read as placeholders.
    /// </summary>
    public static void WriteError(Exception exception) => Logger.LogError(exception, "{message}", exception.Message);

    public static void WriteInfo(string message) => Logger.LogInformation("{message}", message);
}
