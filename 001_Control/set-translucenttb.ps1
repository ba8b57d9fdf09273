# Turns TranslucentTB's transparent taskbar on or off for TaskbarTransparencyBridge.
# The first output line is shown to the user; a non-zero exit code reports a failure.
param([Parameter(Mandatory = $true)][ValidateSet('On', 'Off')][string]$Mode)
$ErrorActionPreference = 'Stop'
$candidates = @(
    (Join-Path $env:LOCALAPPDATA 'Programs\TranslucentTB\TranslucentTB.exe'),
    (Join-Path $env:ProgramFiles 'TranslucentTB\TranslucentTB.exe'),
    (Join-Path (Split-Path $PSScriptRoot -Parent) ((Split-Path $PSScriptRoot -Leaf) + '-Dependencies\TranslucentTB\TranslucentTB.exe'))
)
$running = Get-Process -Name 'TranslucentTB' -ErrorAction SilentlyContinue
if ($Mode -eq 'On') {
    if ($running) { Write-Output '任务栏已设为透明'; exit 0 }
    $exe = $candidates | Where-Object { $_ -and (Test-Path -LiteralPath $_) } | Select-Object -First 1
    if (-not $exe) { [Console]::Error.WriteLine('未找到 TranslucentTB，无法设置透明任务栏。'); exit 1 }
    Start-Process -FilePath $exe -WorkingDirectory (Split-Path $exe -Parent)
    Write-Output '任务栏已设为透明'
    exit 0
}
foreach ($process in @($running)) {
    if ($process) { [void]$process.CloseMainWindow() }
}
Write-Output '任务栏已恢复默认外观'
exit 0
