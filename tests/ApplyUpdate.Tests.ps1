# Runs the self-update helper as the launcher does: taken out of the built assembly by the
# resource name the launcher asks for, with request.json in the launcher's shape.
# Run after the build: dotnet pwsh -NoProfile -File tests/ApplyUpdate.Tests.ps1
param([string]$Assembly = (Join-Path $PSScriptRoot '../src/bin/Debug/net10.0-windows/TorroTo.Launcher.dll'))

$ErrorActionPreference = 'Stop'
$passed = 0; $failed = 0
$root = Join-Path ([System.IO.Path]::GetTempPath()) ('apply-update-' + [guid]::NewGuid().ToString('N'))

# One case passes when none of its conditions fails.
function Check([string]$case, [string[]]$problems) {
    if ($problems) { $script:failed++; Write-Host "FAILED: $case`: $($problems -join '; ')" } else { $script:passed++ }
}

# Lays out the launcher's work folder and a running EXE to replace; returns the request path.
function New-Update([string]$case, [int]$launcherPid, [string]$hash) {
    $work = Join-Path $root "$case/work"; $install = Join-Path $root "$case/install"
    New-Item -ItemType Directory -Path $work, $install | Out-Null
    $resource = [System.Reflection.Assembly]::LoadFile((Resolve-Path $Assembly).Path).GetManifestResourceStream('TorroTo.Launcher.ApplyUpdate.ps1')
    if (-not $resource) { throw 'TorroTo.Launcher.ApplyUpdate.ps1 is not embedded.' }
    $script = [System.IO.File]::Create((Join-Path $work 'apply.ps1')); $resource.CopyTo($script); $script.Dispose()
    [System.IO.File]::WriteAllText((Join-Path $install 'TorroTo.Launcher.exe'), 'MZ old')
    $payload = Join-Path $work 'launcher-new.exe'
    [System.IO.File]::WriteAllText($payload, 'MZ new')
    if (-not $hash) { $hash = (Get-FileHash -LiteralPath $payload -Algorithm SHA256).Hash.ToLowerInvariant() }
    $request = Join-Path $work 'request.json'
    [System.IO.File]::WriteAllText($request, (ConvertTo-Json -Compress ([ordered]@{
        pid = $launcherPid; target = (Join-Path $install 'TorroTo.Launcher.exe'); payload = $payload; hash = $hash })))
    return $request
}

function Start-Helper([string]$request) {
    $start = [System.Diagnostics.ProcessStartInfo]::new('dotnet')
    foreach ($argument in 'pwsh', '-NoProfile', '-NonInteractive', '-File', (Join-Path (Split-Path -Parent $request) 'apply.ps1'), '-RequestPath', $request) {
        $start.ArgumentList.Add($argument)
    }
    [System.Diagnostics.Process]::Start($start)
}

function Target-Text([string]$case) { [System.IO.File]::ReadAllText((Join-Path $root "$case/install/TorroTo.Launcher.exe")) }

try {
    # The launcher is still running when the helper starts: the EXE may change only after it exits.
    $launcher = Start-Process -FilePath sleep -ArgumentList 60 -PassThru
    $helper = Start-Helper (New-Update 'replace' $launcher.Id '')
    $work = Join-Path $root 'replace/work'
    for ($i = 0; $i -lt 100 -and -not (Test-Path (Join-Path $work 'ready')); $i++) { Start-Sleep -Milliseconds 100 }
    Start-Sleep -Seconds 1
    $problems = @()
    if (-not (Test-Path (Join-Path $work 'ready'))) { $problems += 'no ready marker' }
    if (-not (Test-Path (Join-Path $work 'update.log'))) { $problems += 'no update.log' }
    if ($helper.HasExited -or (Target-Text 'replace') -ne 'MZ old') { $problems += 'target changed while the launcher ran' }
    Stop-Process -Id $launcher.Id
    if (-not $helper.WaitForExit(30000) -or $helper.ExitCode -ne 0) { $problems += 'helper failed' }
    if ((Target-Text 'replace') -ne 'MZ new') { $problems += 'target not replaced' }
    Check 'replace after the launcher exits' $problems

    # A payload that no longer matches its hash is never installed; the launcher has exited already.
    $helper = Start-Helper (New-Update 'badhash' $launcher.Id ('0' * 64))
    $problems = @()
    if (-not $helper.WaitForExit(30000) -or $helper.ExitCode -eq 0) { $problems += 'helper did not fail' }
    if ((Target-Text 'badhash') -ne 'MZ old') { $problems += 'target changed' }
    Check 'wrong hash' $problems
}
catch {
    $failed++; Write-Host "FAILED: $($_.Exception.Message)"
}
finally {
    Remove-Item -LiteralPath $root -Recurse -Force -ErrorAction SilentlyContinue
}
"$passed passed, $failed failed"
if ($failed) { exit 1 }
