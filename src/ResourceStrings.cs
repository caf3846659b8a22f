using System.Globalization;

/// <summary>
/// Stand-in for the hidden string table. The table's data is not part of the project, so every id
/// is returned as its own invariant text, e.g. 36468 gives "36468".
/// </summary>
internal static class ResourceStrings
{
    internal static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
