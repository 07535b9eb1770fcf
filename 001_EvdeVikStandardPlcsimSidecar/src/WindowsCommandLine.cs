using System.Text;

namespace EvdeVik.StandardPlcsimSidecar;

internal static class WindowsCommandLine
{
    /// <summary>
    /// Splits a command line as the C runtime does: whitespace separates outside quotes; 2n
    /// backslashes before a quote give n and toggle quoting, 2n+1 give n and a literal quote; "" inside
    /// quotes is a literal quote; other backslashes are literal. The /proc form (NUL-separated) splits on NUL.
    /// </summary>
    public static string[] Parse(string commandLine)
    {
        if (commandLine.Contains('\0'))
        {
            return commandLine.TrimEnd('\0').Split('\0');
        }

        var arguments = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, started = false;
        for (var i = 0; i < commandLine.Length; i++)
        {
            var backslashes = 0;
            for (; i < commandLine.Length && commandLine[i] == '\\'; i++)
            {
                backslashes++;
            }
            if (i < commandLine.Length && commandLine[i] == '"')
            {
                current.Append('\\', backslashes / 2);
                started = true;
                if (backslashes % 2 == 1)
                {
                    current.Append('"');
                }
                else if (quoted && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
                continue;
            }
            current.Append('\\', backslashes);
            started |= backslashes > 0;
            if (i == commandLine.Length)
            {
                break;
            }
            if (!quoted && char.IsWhiteSpace(commandLine[i]))
            {
                if (started)
                {
                    arguments.Add(current.ToString());
                    current.Clear();
                    started = false;
                }
            }
            else
            {
                current.Append(commandLine[i]);
                started = true;
            }
        }
        if (started)
        {
            arguments.Add(current.ToString());
        }
        return arguments.ToArray();
    }
}
