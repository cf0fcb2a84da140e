using System.Diagnostics;
using System.Text;
using System.Text.Json;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Runs a PowerShell or cmd script: <c>{"script", "interpreter": "powershell"|"cmd",
/// "timeout_seconds": 30..3600}</c>. The script is written to a temporary file and run with its
/// output captured; returns <c>{exit_code, stdout, stderr}</c>, each output capped at
/// <see cref="MaxOutputChars"/> characters. When the timeout or the worker's token fires, the whole
/// process tree is ended (through a job object on Windows).
/// </summary>
public sealed class ScriptRunHandler : IJobActionHandler
{
    public const int MinTimeoutSeconds = 30;
    public const int MaxTimeoutSeconds = 3600;
    public const int MaxOutputChars = 64 * 1024;

    private static readonly string[] AllowedKeys = ["script", "interpreter", "timeout_seconds"];

    public string ActionType => JobActions.ScriptRun;

    public int ActionVersion => JobActions.ScriptRunVersion;

    public async Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!JobParameters.TryGetObject(context.Dispatch.Parameters, out var parameters))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters must be a JSON object.");
        }

        if (!JobParameters.HasOnlyAllowedProperties(parameters, AllowedKeys, out var unknownKey))
        {
            return JobActionResult.Fail("invalid_parameters", $"parameters contains unsupported property '{unknownKey}'.");
        }

        if (!JobParameters.TryGetRequiredString(parameters, "script", out var script))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters.script must be a non-empty string.");
        }

        var interpreter = "powershell";
        if (parameters.TryGetProperty("interpreter", out var interpreterEl))
        {
            interpreter = interpreterEl.ValueKind == JsonValueKind.String ? interpreterEl.GetString()! : string.Empty;
            if (interpreter is not ("powershell" or "cmd"))
            {
                return JobActionResult.Fail("invalid_parameters", "parameters.interpreter must be \"powershell\" or \"cmd\".");
            }
        }

        if (!TryGetTimeoutSeconds(parameters, out var timeoutSeconds))
        {
            return JobActionResult.Fail("invalid_parameters", $"parameters.timeout_seconds must be an integer in {MinTimeoutSeconds}..{MaxTimeoutSeconds}.");
        }

        var isCmd = interpreter == "cmd";
        var scriptPath = Path.Combine(Path.GetTempPath(), $"norrinia-script-{Guid.NewGuid():N}{(isCmd ? ".cmd" : ".ps1")}");
        // Windows PowerShell reads a BOM-less script as ANSI, so .ps1 files carry a UTF-8 BOM.
        await File.WriteAllTextAsync(scriptPath, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: !isCmd), cancellationToken).ConfigureAwait(false);
        try
        {
            return await RunAsync(CreateStartInfo(isCmd, scriptPath), timeoutSeconds, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                File.Delete(scriptPath);
            }
            catch
            {
                // A file the script still holds open is left to the temp folder's cleanup.
            }
        }
    }

    /// <summary>
    /// An absent timeout_seconds gives the minimum, which fits the worker's 55-second default.
    /// </summary>
    internal static bool TryGetTimeoutSeconds(JsonElement parameters, out int timeoutSeconds)
    {
        timeoutSeconds = MinTimeoutSeconds;
        if (!parameters.TryGetProperty("timeout_seconds", out var timeoutEl))
        {
            return true;
        }

        return timeoutEl.ValueKind == JsonValueKind.Number
            && timeoutEl.TryGetInt32(out timeoutSeconds)
            && timeoutSeconds is >= MinTimeoutSeconds and <= MaxTimeoutSeconds;
    }

    private static ProcessStartInfo CreateStartInfo(bool isCmd, string scriptPath)
    {
        ProcessStartInfo startInfo;
        if (isCmd)
        {
            startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"));
            startInfo.ArgumentList.Add("/d");
            startInfo.ArgumentList.Add("/c");
            startInfo.ArgumentList.Add(scriptPath);
        }
        else
        {
            // Windows PowerShell where it exists, otherwise PowerShell 7 (pwsh) from the PATH.
            var windowsPowerShell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            startInfo = new ProcessStartInfo(File.Exists(windowsPowerShell) ? windowsPowerShell : "pwsh");
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", scriptPath })
            {
                startInfo.ArgumentList.Add(argument);
            }
        }

        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.WorkingDirectory = Path.GetTempPath();
        return startInfo;
    }

    private static async Task<JobActionResult> RunAsync(ProcessStartInfo startInfo, int timeoutSeconds, CancellationToken cancellationToken)
    {
        // The job exists before the script starts, so a failure to create it leaves nothing running.
        using var job = OperatingSystem.IsWindows() ? WindowsJobObject.Create(killOnClose: true) : null;
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Failed to start {startInfo.FileName}.");
        job?.AssignProcessHandle(process.Handle);
        process.StandardInput.Close();

        var stdout = ReadCappedAsync(process.StandardOutput);
        var stderr = ReadCappedAsync(process.StandardError);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            KillTree(process, job);
            cancellationToken.ThrowIfCancellationRequested();
            var partial = BuildResult(null, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
            return JobActionResult.Fail("timeout", $"Script did not finish within {timeoutSeconds} seconds.", partial);
        }

        return JobActionResult.Ok(BuildResult(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false)));
    }

    private static void KillTree(Process process, WindowsJobObject? job)
    {
        try
        {
            if (job is not null)
            {
                job.Terminate(1);
            }
            else
            {
                process.Kill(entireProcessTree: true);
            }

            process.WaitForExit(5000);
        }
        catch
        {
            // The process may already have exited.
        }
    }

    /// <summary>
    /// Keeps the first <see cref="MaxOutputChars"/> characters and drains the rest, so a chatty
    /// script never blocks on a full pipe.
    /// </summary>
    private static async Task<string> ReadCappedAsync(StreamReader reader)
    {
        var text = new StringBuilder();
        var buffer = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) > 0)
        {
            var keep = Math.Min(read, MaxOutputChars - text.Length);
            if (keep > 0)
            {
                text.Append(buffer, 0, keep);
            }
        }

        return text.ToString();
    }

    private static JsonElement BuildResult(int? exitCode, string stdout, string stderr) =>
        JsonSerializer.SerializeToElement(
            new Dictionary<string, object?>
            {
                ["exit_code"] = exitCode,
                ["stdout"] = stdout,
                ["stderr"] = stderr,
            },
            AgentJson.Options);
}
