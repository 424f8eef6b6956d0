/*
 * Wraps Resources.Load so that paths are trimmed, backslashes become forward slashes, and leading
 * backslashes are dropped before loading.
 */
using JetBrains.Annotations;
using UnityEngine;

public static class ResourceLoader
{
    [CanBeNull]
    public static Object Load(string path)
    {
        return Resources.Load(FixSlashes(path, '/', '\\'), typeof(Object));
    }
    
    [CanBeNull]
    public static T Load<T>(string path) where T : Object
    {
        return Resources.Load(FixSlashes(path, '/', '\\'), typeof(T)) as T;
    }
    
    private static string FixSlashes(string path, char separatorChar, char badChar)
    {
        // Null or empty paths are returned unchanged.
        if (string.IsNullOrEmpty(path)) return path;

        path = path.Trim().Replace(badChar, separatorChar).TrimStart('\\');

        return path;
    }
    
    /// <summary>
    /// Converts the other separator into the platform's DirectorySeparatorChar. For example, on
    /// Windows "a/b" becomes "a\b".
    /// </summary>
    public static string FixSlashes(string path)
    {
        var dirChar = System.IO.Path.DirectorySeparatorChar;
        var badChar = dirChar == '\\' ? '/' : '\\';
        return FixSlashes(path, dirChar, badChar);
    }
}
