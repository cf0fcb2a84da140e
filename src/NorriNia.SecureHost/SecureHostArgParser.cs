/*
 * Turns the command line into a pipe name, session id and parent process id, or null unless all
 * three are present.
 */
namespace NorriNia.SecureHost;
internal static class SecureHostArgParser
{
    public static Parsed? Parse(string[] args)
    {
        string? pipe = null;
        Guid? sessionId = null;
        int? parentPid = null;
        for (var i = 0; i < args.Length; i++)
        {
            // Every flag reads the token after it, so a last token with nothing after it ends the
            // scan: "--pipe" at the very end is ignored and Parse returns null. Unknown tokens,
            // and a session id or pid that fails to parse, advance only one position, and a
            // repeated flag overwrites the earlier value.
            if (i + 1 >= args.Length)
            {
                break;
            }
            if (string.Equals(args[i], "--pipe", StringComparison.OrdinalIgnoreCase))
            {
                pipe = args[++i];
            }
            else if (string.Equals(args[i], "--session-id", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(args[i + 1], out var guid))
            {
                sessionId = guid;
                i++;
            }
            else if (string.Equals(args[i], "--parent-pid", StringComparison.OrdinalIgnoreCase) && int.TryParse(args[i + 1], out var pid))
            {
                parentPid = pid;
                i++;
            }
        }
        if (pipe is null || sessionId is null || parentPid is null)
        {
            return null;
        }
        return new Parsed(pipe, sessionId.Value, parentPid.Value);
    }
    internal sealed record Parsed(string PipeName, Guid SessionId, int ParentPid);
}
