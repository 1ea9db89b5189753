# Stand-in for the game's patcher and its patch server (stubs/, not the real patcher): updates the
# game folder (the working folder) from the patch source folder named by SHADOWPATCH_SOURCE,
# copying each file whose content differs. Progress goes as {"percent":N,"message":"..."} to the
# file named by SHADOWPATCH_PROGRESS. A differing ShadowMt2Launcher.exe is staged as
# ShadowMt2Launcher.exe.shadow-new with the marker .shadowmt2-launcher-update-pending.
$ErrorActionPreference = 'Stop'
$game = (Get-Location).Path
$source = $env:SHADOWPATCH_SOURCE

function Report([int]$percent, [string]$message) {
    if ($env:SHADOWPATCH_PROGRESS) {
        @{ percent = $percent; message = $message } | ConvertTo-Json -Compress | Set-Content -LiteralPath $env:SHADOWPATCH_PROGRESS -Encoding utf8
    }
}

function Stop-Patch([string]$reason) {
    # The launcher shows its own failure line once no progress file is left.
    Write-Output $reason
    if ($env:SHADOWPATCH_PROGRESS) { Remove-Item -LiteralPath $env:SHADOWPATCH_PROGRESS -Force -ErrorAction SilentlyContinue }
    exit 1
}

function Same([string]$a, [string]$b) {
    (Test-Path -LiteralPath $b -PathType Leaf) -and (Get-FileHash -LiteralPath $a).Hash -eq (Get-FileHash -LiteralPath $b).Hash
}

if (-not $source -or -not (Test-Path -LiteralPath $source -PathType Container)) {
    Stop-Patch "Patchquelle nicht gefunden: '$source' (SHADOWPATCH_SOURCE)."
}
$source = (Resolve-Path -LiteralPath $source).Path
$files = @(Get-ChildItem -LiteralPath $source -File -Recurse -Force)
Report 0 "Prüfe $($files.Count) Dateien …"
$done = 0
foreach ($file in $files) {
    $relative = [IO.Path]::GetRelativePath($source, $file.FullName)
    $target = Join-Path $game $relative
    try {
        if ($relative -eq 'ShadowMt2Launcher.exe') {
            # A running launcher cannot be overwritten; it swaps itself in after it has closed.
            if (-not (Same $file.FullName $target)) {
                Copy-Item -LiteralPath $file.FullName -Destination "$target.shadow-new" -Force
                Set-Content -LiteralPath (Join-Path $game '.shadowmt2-launcher-update-pending') -Value 'pending'
                Write-Output "Neuer Launcher bereitgestellt: $relative.shadow-new"
            }
        }
        elseif (-not (Same $file.FullName $target)) {
            New-Item -ItemType Directory -Path (Split-Path -Parent $target) -Force | Out-Null
            Copy-Item -LiteralPath $file.FullName -Destination $target -Force
            Write-Output "Aktualisiert: $relative"
        }
    }
    catch { Stop-Patch "Kopieren fehlgeschlagen: $relative – $($_.Exception.Message)" }
    $done++
    Report ([int](99 * $done / $files.Count)) "Aktualisiere $relative …"
}
Report 100 'Client ist aktuell.'
exit 0
