/*
 * Reads settings first from a .env file in the current working directory, loaded once on first
 * use, then from process environment variables. Values from the file or from Set take precedence
 * over the process environment. The typed getters return the given default when a value is missing
 * or does not parse.
 */
namespace FENREVIA.Framework.Backend;

public static class Environment
{
    #region Variables
    private static bool IsLoaded = false;
    /// <summary>
    /// Set writes only here and never to the process environment.
    /// </summary>
    private static Dictionary<string, string> Variables = new Dictionary<string, string>();
    #endregion

    #region Process
    public static bool IsDev()
    {
        // An unset CI_ENVIRONMENT_NAME counts as dev. Any other value, such as staging, makes both
        // IsDev and IsProduction false.
        return Get("CI_ENVIRONMENT_NAME", "dev").ToLower() == "dev";
    }

    public static bool IsProduction()
    {
        return Get("CI_ENVIRONMENT_NAME", "dev").ToLower() == "prod";
    }

    /// <summary>
    /// Get environment variable
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static string? Get(string name)
    {
        LoadFromDotEnv();
        if (Variables.ContainsKey(name)) return Variables[name];
        else return System.Environment.GetEnvironmentVariable(name);
    }

    /// <summary>
    /// Get environment variable
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static string Get(string name, string defaultValue)
    {
        return Get(name) ?? defaultValue;
    }

    /// <summary>
    /// Get environment variable
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static int GetInt(string name, int defaultValue)
    {
        string stringValue = Get(name) ?? "";
        // Empty, whitespace or unparsable text gives the default, so "abc" returns defaultValue
        // without an error.
        if (string.IsNullOrWhiteSpace(stringValue) || !int.TryParse(stringValue, out var intValue))
        {
            return defaultValue;
        }
        return intValue;
    }

    /// <summary>
    /// Get environment variable
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static double GetDouble(string name, double defaultValue)
    {
        string stringValue = Get(name) ?? "";
        if (string.IsNullOrWhiteSpace(stringValue) || !double.TryParse(stringValue, out var doubleValue))
        {
            return defaultValue;
        }
        return doubleValue;
    }

    /// <summary>
    /// Set environment variable
    /// </summary>
    /// <param name="name"></param>
    /// <param name="newValue"></param>
    /// <returns></returns>
    public static string? Set(string name, string newValue)
    {
        string? oldValue = Get(name);
        Variables[name] = newValue;
        return oldValue;
    }

    public static void LoadFromDotEnv()
    {
        if (!IsLoaded)
        {
            Console.WriteLine("Loading environment variables...");
            string filePath = ".env";
            if (File.Exists(filePath))
            {
                var lines = File.ReadAllLines(filePath);
                foreach (var line in lines)
                {
                    // The split is at the first = only, so DB=a=b stores key DB with value a=b.
                    // Nothing is trimmed, lines without = are skipped and a repeated key keeps its
                    // last value.
                    var parts = line.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        var key = parts[0];
                        var value = parts[1];
                        Variables[key] = value;
                    }
                }
            }
            IsLoaded = true;
        }
    }
    #endregion
}
