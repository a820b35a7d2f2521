// Stand-in for the product's hidden string table, which this project does not hold.
// It decodes nothing and holds no text: every id answers an empty string.
internal static class StringConstants
{
    public static string ymc(int id) => string.Empty;
}
