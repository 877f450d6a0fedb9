/// <summary>
/// Holds one shared static lookup from string names to int values.
/// </summary>
class ValueRegistry
{
    internal static System.Collections.Generic.Dictionary<string, int> EntriesByName;
}
