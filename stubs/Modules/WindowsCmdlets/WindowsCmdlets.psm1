# Stand-in for Windows' CIM, TCP and firewall cmdlets, which PowerShell lacks on Linux: processes
# come from /proc, listening sockets from `ss`, and firewall rules are kept in stubs/.state.

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$ClassName, [string]$Filter)

    if ($ClassName -ne 'Win32_Process') { throw "Get-CimInstance stand-in: only Win32_Process is available" }
    $parentFilter = if ($Filter -match '^\s*ParentProcessId\s*=\s*(\d+)\s*$') { [int]$Matches[1] }
    elseif ($Filter) { throw "Get-CimInstance stand-in: unsupported filter '$Filter'" }

    foreach ($dir in [IO.Directory]::GetDirectories('/proc')) {
        $processId = 0
        if (-not [int]::TryParse([IO.Path]::GetFileName($dir), [ref]$processId)) { continue }
        try {
            # The name in /proc/N/stat is in parentheses and may hold spaces, so the fields are
            # read after the last ')': state, then the parent's PID.
            $stat = [IO.File]::ReadAllText("$dir/stat")
            $parentId = [int]$stat.Substring($stat.LastIndexOf(')') + 2).Split(' ')[1]
            if ($null -ne $parentFilter -and $parentId -ne $parentFilter) { continue }
            $name = [IO.File]::ReadAllText("$dir/comm").Trim()
            $commandLine = [IO.File]::ReadAllText("$dir/cmdline").Replace([char]0, ' ').Trim()
            # Windows names a process after its image file, ".exe" included. PowerShell 7 runs as
            # pwsh and its child `dotnet pwsh.dll`; both stand for Windows PowerShell.
            [pscustomobject]@{
                ProcessId       = $processId
                ParentProcessId = $parentId
                Name            = if ($name -eq 'pwsh' -or $commandLine -match '/pwsh\.dll\b') { 'powershell.exe' } else { "$name.exe" }
                CommandLine     = $commandLine
            }
        }
        catch {
            # The process ended while it was being read.
        }
    }
}

function Get-NetTCPConnection {
    [CmdletBinding()]
    param([int]$LocalPort, [string]$State)

    foreach ($line in (& ss -Htanp)) {
        $fields = -split $line
        $connection = [pscustomobject]@{
            LocalPort     = [int]$fields[3].Substring($fields[3].LastIndexOf(':') + 1)
            OwningProcess = if ($line -match 'pid=(\d+)') { [int]$Matches[1] } else { 0 }
            State         = if ($fields[0] -eq 'LISTEN') { 'Listen' } else { $fields[0] }
        }
        if ($PSBoundParameters.ContainsKey('LocalPort') -and $connection.LocalPort -ne $LocalPort) { continue }
        if ($State -and $connection.State -ne $State) { continue }
        $connection
    }
}

$rulesFile = Join-Path $PSScriptRoot '../../.state/firewall-rules.json'

function Get-NetFirewallRule {
    [CmdletBinding()]
    param([string]$DisplayName)

    if (-not (Test-Path $rulesFile)) { return }
    Get-Content -Raw $rulesFile | ConvertFrom-Json | Where-Object { -not $DisplayName -or $_.DisplayName -eq $DisplayName }
}

function New-NetFirewallRule {
    [CmdletBinding()]
    param([string]$DisplayName, [string]$Direction, [string]$Protocol, [int]$LocalPort, [string]$Action)

    $rule = [pscustomobject]@{
        DisplayName = $DisplayName; Direction = $Direction; Protocol = $Protocol; LocalPort = $LocalPort; Action = $Action
    }
    $rules = @(Get-NetFirewallRule) + $rule
    New-Item -ItemType Directory -Force (Split-Path $rulesFile) | Out-Null
    ConvertTo-Json -InputObject $rules | Set-Content $rulesFile
    $rule
}
