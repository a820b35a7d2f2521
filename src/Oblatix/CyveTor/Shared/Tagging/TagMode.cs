namespace Oblatix.CyveTor.Shared.Tagging;

public enum TagMode
{
    All
}
