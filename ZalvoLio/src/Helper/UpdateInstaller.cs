/*
 * Schedule checks a staged installer path and then launches a hidden PowerShell script without
 * waiting for it to finish. The script comes from BuildInstallScript, which only produces text and
 * starts nothing. The script polls running processes named like the installed client and waits
 * until none runs from that exact image path, or until the limit passes. It then runs msiexec
 * quietly and deletes the staged file whether or not the install ran.
 */
using System.Diagnostics;
using System.Text;
using ZalvoLio.App.Services;

namespace ZalvoLio.Helper;

internal static class UpdateInstaller
{
    public static void Schedule(string stagedPath)
    {
        string updatesDirectory = PrivilegedStorage.DirectoryFor("Updates");
        // GetFullPath resolves relative segments first, so the parent must be exactly the updates
        // directory and a subdirectory fails.
        string? parent = Path.GetDirectoryName(Path.GetFullPath(stagedPath));
        // The directory check ignores case. The "N" format needs 32 hex digits with no hyphens,
        // and the extension check is case-sensitive, so ".MSI" is rejected.
        if (!string.Equals(parent, updatesDirectory, StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(Path.GetFileNameWithoutExtension(stagedPath), "N", out _) ||
            Path.GetExtension(stagedPath) != ".msi")
        {
            // Rejection happens before any process is created.
            throw new ArgumentException("Update is not a privileged staged installer.");
        }
        // msiexec must not start until ZalvoLio exits; files opened after this check
        // would otherwise make the replaced MSI files impossible to overwrite.
        string installedClient = Path.Combine(AppContext.BaseDirectory, "ZalvoLio.App.exe");
        // Bound the unelevated launcher safely. Once msiexec has started, waiting
        // forever is the only correct behavior.
        string script = BuildInstallScript(stagedPath, installedClient, TimeSpan.FromMinutes(2));
        // PowerShell is located under the System folder rather than found through PATH.
        var startInfo = new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces.
        foreach (string argument in new[]
        {
            "-NoProfile", "-NonInteractive", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(script))
        })
        {
            startInfo.ArgumentList.Add(argument);
        }
        using Process process = Process.Start(startInfo)
            ?? throw new IOException("Could not start update installer.");
    }

    /// <summary>
    /// The script polls every 100 ms. A client that still runs but whose image path can't be read
    /// throws CLIENT_IMAGE_UNREADABLE, and passing the wait limit throws CLIENT_EXIT_TIMEOUT.
    /// Either error skips msiexec. Exit codes 0 and 3010 count as success, and any other code ends
    /// with exit 1.
    /// </summary>
    internal static string BuildInstallScript(
        string stagedPath,
        string installedClientPath,
        TimeSpan maximumExitWait)
    {
        // Metadata in Base64 removes every quoting concern and cannot smuggle
        // text out of the surrounding script even for exotic user profile paths.
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(stagedPath));
        string encodedClient = Convert.ToBase64String(Encoding.UTF8.GetBytes(installedClientPath));
        // checked makes an out-of-range wait throw OverflowException; the two-minute wait from
        // Schedule becomes 120000.
        long waitMilliseconds = checked((long)maximumExitWait.TotalMilliseconds);
        // A zero or negative wait would time out on the first running check, so it is rejected.
        if (waitMilliseconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumExitWait));
        }
        // It waits only while the installed image still matches, which tolerates
        // hand-run debug copies.
        return $@"$ErrorActionPreference = 'Stop'
$path = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{encoded}'))
$clientPath = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{encodedClient}'))
$clientName = [IO.Path]::GetFileNameWithoutExtension($clientPath)
try {{
    $wait = [Diagnostics.Stopwatch]::StartNew()
    while ($true) {{
        $running = $false
        $clients = @(Get-Process -ErrorAction Stop | Where-Object {{ $_.ProcessName -eq $clientName }})
        foreach ($client in $clients) {{
            try {{
                if ($client.HasExited) {{ continue }}
                $image = $client.Path
                if ([string]::IsNullOrEmpty($image)) {{
                    if ($client.HasExited) {{ continue }}
                    throw 'CLIENT_IMAGE_UNREADABLE'
                }}
                if ([string]::Equals($image, $clientPath, [StringComparison]::OrdinalIgnoreCase)) {{ $running = $true }}
            }} catch {{
                if (-not $client.HasExited) {{ throw }}
            }} finally {{ $client.Dispose() }}
        }}
        if (-not $running) {{ break }}
        if ($wait.ElapsedMilliseconds -ge {waitMilliseconds}) {{ throw 'CLIENT_EXIT_TIMEOUT' }}
        Start-Sleep -Milliseconds 100
    }}
    $arguments = @('/i', ('""' + $path + '""'), '/quiet', '/norestart', 'REBOOT=ReallySuppress')
    $installer = Start-Process -FilePath (Join-Path $env:SystemRoot 'System32\msiexec.exe') -ArgumentList $arguments -PassThru -Wait
    if ($installer.ExitCode -notin @(0,3010)) {{ exit 1 }}
}} finally {{
    Remove-Item -LiteralPath $path -ErrorAction SilentlyContinue
}}";
    }
}
