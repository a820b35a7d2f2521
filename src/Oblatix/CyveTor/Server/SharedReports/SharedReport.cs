namespace Oblatix.CyveTor.Server.SharedReports;

/// <summary>
/// A report shared by link: its hash is the link's key.
/// </summary>
public class SharedReport
{
    public int Id { get; set; }
    public string? Hash { get; set; }
    public string? Name { get; set; }
    public string?[]? TagCombinations { get; set; }
    public int BillableFilterType { get; set; }
}
