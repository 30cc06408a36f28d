# Stand-in for the repository's start-all script: restarts Cursor's stand-in with CDP on 9333,
# starts the bridge (npm run dev in desktop-bridge) in the background and opens the pairing page.
$root = Split-Path -Parent $PSScriptRoot
$cdpPort = 9333
$bridgePort = 3847

$current = Get-NetTCPConnection -LocalPort $cdpPort -State Listen -ErrorAction SilentlyContinue | Select-Object -First 1 -ExpandProperty OwningProcess
if ($current) {
    Write-Output "Stopping the process on :$cdpPort (PID $current)"
    Stop-Process -Id $current -Force
    Start-Sleep -Seconds 1
}
Write-Output "Starting Cursor with CDP on :$cdpPort"
Start-Process node -ArgumentList "`"$root/cursor/server.js`"", $cdpPort

Write-Output "Starting the bridge in $root/desktop-bridge"
Start-Process npm -ArgumentList 'run', 'dev' -WorkingDirectory "$root/desktop-bridge"

for ($i = 0; $i -lt 30; $i++) {
    Start-Sleep -Seconds 1
    try {
        Invoke-RestMethod "http://127.0.0.1:$bridgePort/health" -TimeoutSec 2 | Out-Null
        Start-Process "http://127.0.0.1:$bridgePort/pair"
        Write-Output "Bridge is up; pairing page opened"
        return
    }
    catch {
        # not up yet
    }
}
Write-Output "Bridge did not answer on :$bridgePort"
