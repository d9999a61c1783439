// Stand-in for the Windows registry's Registry.GetValue, compiled into the receiver where the OS is
// not Windows. A value is the text of the file
// $REGISTRY_ROOT/<key path, backslashes as slashes>/<value name>, trimmed.

namespace Microsoft.Win32;

internal static class Registry
{
    /// <summary>
    /// Returns the stored text, or defaultValue where REGISTRY_ROOT is not set or no file holds
    /// the value.
    /// </summary>
    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
    {
        var root = Environment.GetEnvironmentVariable("REGISTRY_ROOT");
        if (string.IsNullOrEmpty(root))
        {
            return defaultValue;
        }
        var path = Path.Combine(root, keyName.Replace('\\', '/'), valueName ?? "");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : defaultValue;
    }
}
