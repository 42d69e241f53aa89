# Self-update helper, embedded in the launcher as TorroTo.Launcher.ApplyUpdate.ps1. The launcher
# starts it with Windows PowerShell, waits for the "ready" marker and shuts down; the helper then
# puts the downloaded EXE in place of the running one. Kept ASCII, because Windows PowerShell 5.1
# reads a script without a BOM as ANSI.
param([Parameter(Mandatory = $true)][string]$RequestPath)

$ErrorActionPreference = 'Stop'
$work = Split-Path -Parent $RequestPath
$log = Join-Path $work 'update.log'

function Write-Log([string]$message) {
    Add-Content -LiteralPath $log -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $message)
}

try {
    Write-Log "Request: $RequestPath"
    $request = Get-Content -LiteralPath $RequestPath -Raw | ConvertFrom-Json
    # $PID is PowerShell's own process id, so the launcher's gets another name.
    $launcherPid = [int]$request.pid
    $target = [string]$request.target
    $payload = [string]$request.payload
    Write-Log "Target: $target; payload: $payload"
    New-Item -ItemType File -Path (Join-Path $work 'ready') -Force | Out-Null

    # The running EXE cannot be replaced, so wait until the launcher has exited (it may have already).
    Write-Log "Waiting for process $launcherPid to exit"
    while (Get-Process -Id $launcherPid -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 200 }

    # Checked again, in case the payload changed after the launcher verified it.
    $actual = (Get-FileHash -LiteralPath $payload -Algorithm SHA256).Hash
    if ($actual -ne [string]$request.hash) { throw "SHA-256 mismatch: expected $($request.hash), got $actual. Target left as it was." }

    # The old EXE stays as .old until the new one is in place, and comes back if copying fails.
    $backup = $target + '.old'
    if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Force }
    [System.IO.File]::Move($target, $backup)
    try {
        [System.IO.File]::Copy($payload, $target)
    }
    catch {
        if (Test-Path -LiteralPath $target) { Remove-Item -LiteralPath $target -Force }
        [System.IO.File]::Move($backup, $target)
        Write-Log "Copy failed, old EXE restored"
        throw
    }
    Remove-Item -LiteralPath $backup -Force
    Write-Log 'Update installed'
    exit 0
}
catch {
    Write-Log ("Failed: " + $_.Exception.Message)
    exit 1
}
