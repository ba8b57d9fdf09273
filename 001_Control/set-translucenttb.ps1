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
# TranslucentTB has no main window: it is ended, as TranslucentTbProcess.Stop does,
# by WM_CLOSE to its tray window.
Add-Type -Namespace ShallowSea -Name TrayWindow -MemberDefinition @'
[DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);
[DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
[DllImport("user32.dll")] public static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
'@
foreach ($process in @($running)) {
    if (-not $process -or $process.SessionId -ne [Diagnostics.Process]::GetCurrentProcess().SessionId) { continue }
    $window = [IntPtr]::Zero
    while (($window = [ShallowSea.TrayWindow]::FindWindowEx([IntPtr]::Zero, $window, 'TrayWindow', 'TranslucentTB')) -ne [IntPtr]::Zero) {
        $owner = [uint32]0
        [void][ShallowSea.TrayWindow]::GetWindowThreadProcessId($window, [ref]$owner)
        if ($owner -eq $process.Id) { [void][ShallowSea.TrayWindow]::PostMessage($window, 0x0010, [IntPtr]::Zero, [IntPtr]::Zero); break }
    }
    if (-not $process.WaitForExit(10000)) { [Console]::Error.WriteLine('透明任务栏组件尚未退出，请稍后重试。'); exit 1 }
}
Write-Output '任务栏已恢复默认外观'
exit 0
