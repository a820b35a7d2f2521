using System.Text.Json;

namespace Oblatix.CyveTor.Shared;

public class NotFoundException(string message) : Exception(message);

/// <summary>
/// A request that the current state does not allow.
/// </summary>
public class OperationValidationException(string message) : Exception(message);

public static class ObjectExtensions
{
    public static string ToJson(this object value) => JsonSerializer.Serialize(value, value.GetType());
}
