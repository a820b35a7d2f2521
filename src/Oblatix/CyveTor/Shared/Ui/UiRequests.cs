using System.Text.Json;

namespace Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Marks a request that the UI may send, and who may send it.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}

public enum UiRequestAccess
{
    OperationAdministration
}

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
