/*
 * Row shape for one timeline in the settings list. It has owner, schema, device, version and
 * change details, plus CanDelete and CanMerge flags for the actions that apply to it.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
	public string Username { get; set; }
	public string TimelineKey { get; set; }
	public string SchemaName { get; set; }
	public string DisplayName { get; set; }
	public DateTime UpdatedUtcTime { get; set; }
	public int CurrentChangeId { get; set; }
	public string Version { get; set; }
	public string DeviceDisplayName { get; set; }

	public bool CanDelete { get; set; }
	public bool CanMerge { get; set; }
}
