// Stand-in for the product's hidden resource messages, which this project does not hold.
// It holds no text: every message is an empty string.
internal static class ResourceMessages
{
    public static string wpc => string.Empty;

    public static string wpd => string.Empty;
}
