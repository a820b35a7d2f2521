// Stand-in for the product's hidden number table, which this project does not hold.
// It decodes nothing: every id answers 0.
internal static class IntConstants
{
    public static int ymi(int id) => 0;
}
