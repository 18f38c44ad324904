/*
 * Parses the query part of a URL into name and value pairs.
 */
namespace CustomerDashboard.Client;

public static class QueryStringHelpers
{
    /// <summary>
    /// Text after the last '?' is the query, or the whole string if none; "p?a=1&amp;b" gives
    /// a="1", b="". A repeated name throws.
    /// </summary>
    public static Dictionary<string, string> GetUrlVariables(string url) =>
        url
            .Split('?', StringSplitOptions.RemoveEmptyEntries)
            .Last()
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', StringSplitOptions.None))
            .ToDictionary(x => x.First(), v => v.Length == 2 ? v[1] : string.Empty);

    /// <summary>
    /// Name matching ignores case; if no name matches, the default pair gives null.
    /// </summary>
    public static string? GetUrlVariable(string url, string variableName) =>
        GetUrlVariables(url)
            .FirstOrDefault(x => x.Key.ToUpperInvariant()
                .Equals(variableName.ToUpperInvariant(), StringComparison.InvariantCultureIgnoreCase))
            .Value;
}
