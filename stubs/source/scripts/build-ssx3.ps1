# Stand-in for the port's build script, which isn't here: it gives the real build's outward
# behaviour so that the installer can be tried end to end. It takes the same parameters, announces
# the same stages, checks the disc's header for real, writes tool and Ninja-style step lines and
# a log, and leaves a stand-in game where the installer looks for the game.
param([string]$Iso, [switch]$NoPause)

$source = Split-Path $PSScriptRoot
$game = Join-Path (Split-Path $source) 'game'
$log = Join-Path $source 'build-ssx3.log'
$stage = 2 # seconds a stage lasts, so that the stages can be watched and cancelled

function Say([string]$line) {
    Write-Host $line
    Add-Content -LiteralPath $log -Value $line
}

function Done([int]$code) {
    if (-not $NoPause) { Read-Host 'Press Enter to close' | Out-Null }
    exit $code
}

Say '==> Select your SSX 3 disc image or extracted default.xbe'
Say "  $Iso"
# A disc image has the Xbox disc header at 64 KiB; an extracted default.xbe starts with XBEH.
$xbe = (Split-Path -Leaf $Iso) -eq 'default.xbe'
$magic = if ($xbe) { 'XBEH' } else { 'MICROSOFT*XBOX*MEDIA' }
$header = ''
if (Test-Path -LiteralPath $Iso -PathType Leaf) {
    $file = [IO.File]::OpenRead($Iso)
    try {
        $bytes = New-Object byte[] $magic.Length
        if ($xbe) { $at = 0 } else { $at = 65536 }
        if ($file.Length -ge $at + $bytes.Length) {
            $null = $file.Seek($at, 'Begin')
            $header = [Text.Encoding]::ASCII.GetString($bytes, 0, $file.Read($bytes, 0, $bytes.Length))
        }
    } finally { $file.Dispose() }
}
if ($header -cne $magic) {
    Say "  This isn't an original Xbox disc: $Iso has no $magic header."
    Done 1
}
Say '  disc header found'
Start-Sleep $stage

Say '==> Checking build tools'
foreach ($tool in @(('cmake', 'Kitware.CMake'), ('ninja', 'Ninja-build.Ninja'), ('clang', 'LLVM.LLVM'), ('python', 'Python.Python.3.12'))) {
    if (Get-Command $tool[0] -CommandType Application -ErrorAction SilentlyContinue) {
        Say "  $($tool[0]): found"
        continue
    }
    Say "  installing $($tool[1]) with winget..."
    # A process named consent stands for Windows' permission prompt while the install waits on it.
    $consent = Join-Path ([IO.Path]::GetTempPath()) 'consent'
    Copy-Item (Get-Command sleep -CommandType Application)[0].Source $consent -Force
    & $consent 3 *> $null
    Say "  $($tool[0]): not installed by the stand-in"
}

Say '==> Getting the build package'
Start-Sleep $stage
Say "==> Copying the game's files"
New-Item -ItemType Directory -Force $game | Out-Null
Start-Sleep $stage
Say '==> Recompiling SSX 3'
Start-Sleep $stage

Say '==> Building the PC version'
for ($i = 1; $i -le 24; $i++) {
    Say "[$i/24] Building step $i of the stand-in game"
    Start-Sleep -Milliseconds 150
}
$exe = Join-Path $game 'ssx3.exe'
@'
#!/bin/sh
# Stand-in game, written by the stand-in build: records each start and its arguments.
echo "$(date '+%Y-%m-%d %H:%M:%S') started with: $*" >> "$(dirname "$0")/starts.log"
'@ | Set-Content -LiteralPath $exe
chmod +x $exe
Say "  built $exe"
Done 0
