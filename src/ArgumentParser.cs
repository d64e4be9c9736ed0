using System;

internal static class ArgumentParser
{
    /// <summary>
    /// Collects the key=value arguments; an argument without '=' is passed over
    /// </summary>
    /// <param name="args">The program's arguments</param>
    /// <param name="caseSensitive">When false, keys are taken in lower case</param>
    /// <returns>The values by key</returns>
    public static SerializableStringMap ArgsToDictionary(String[] args, bool caseSensitive)
    {
        SerializableStringMap map = new SerializableStringMap();
        foreach (String arg in args)
        {
            int split = arg.IndexOf('=');
            if (split > 0)
            {
                String key = arg.Substring(0, split);
                map[caseSensitive ? key : key.ToLowerInvariant()] = arg.Substring(split + 1);
            }
        }
        return map;
    }
}
