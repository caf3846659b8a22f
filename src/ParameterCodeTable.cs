/*
 * Holds a static map from resource-string names to integer parameter codes, built once on first
 * use of the class. The static constructor creates the dictionary and fills it with 46 entries,
 * each mapped to the same ConstantTable value. ParameterCodes hands out that one instance to every
 * caller.
 */
using System.Collections.Generic;
using DatabaseHandler;

/// <summary>
/// Holds the known parameter codes.
/// </summary>
internal static class ParameterCodeTable
{
    /// <summary>
    /// The parameter codes
    /// </summary>
    private static readonly Dictionary<string, int> _parameterCodes;

    /// <summary>
    /// Initializes the parameter codes.
    /// </summary>
    static ParameterCodeTable()
    {
        // The dictionary must exist before filling because FillParameterCodes writes straight into
        // the field; if any Add throws, the type fails to initialize, and this and every later
        // access raises TypeInitializationException.
        _parameterCodes = new Dictionary<string, int>();
        // Runs exactly once, since the runtime invokes a static constructor only once per type.
        FillParameterCodes();
    }

    /// <summary>
    /// Gets the parameter codes.
    /// </summary>
    /// <value>
    /// The parameter codes.
    /// </value>
    internal static Dictionary<string, int> ParameterCodes
    {
        get
        {
            // Returns the live dictionary, not a copy, so a change made by one caller is seen by
            // all others.
            return _parameterCodes;
        }
    }

    /// <summary>
    /// Fills the parameter codes.
    /// </summary>
    private static void FillParameterCodes()
    {
        // Dictionary.Add throws ArgumentException on a duplicate key, so each resource string here
        // must resolve to a distinct name; all 46 keys map to the same code.
        _parameterCodes.Add(ResourceStrings.GetString(36412), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36861), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36824), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(35009), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34999), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36790), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36768), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36570), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36531), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36609), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36851), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36712), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36675), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34934), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34917), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36657), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36669), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34959), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(35195), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(35175), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(35155), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36578), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36590), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36723), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36735), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(35069), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(35054), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36760), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36741), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34983), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34960), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36518), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36507), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34897), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34870), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34857), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(34822), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36372), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36363), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36754), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36759), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(35035), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(35036), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36649), ConstantTable.GetValue(3));
        _parameterCodes.Add(ResourceStrings.GetString(36629), ConstantTable.GetValue(3));
        // Names not added here are absent from ParameterCodes: the dictionary indexer throws
        // KeyNotFoundException for them, while TryGetValue returns false.
        _parameterCodes.Add(ResourceStrings.GetString(35167), ConstantTable.GetValue(3));
    }
}
