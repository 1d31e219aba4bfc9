# KC Kasir installer script. Setup.exe unpacks it beside the application files and runs it.
# Copies the application into InstallPath, creates shortcuts and starts KC Kasir; on failure
# the reason goes to standard error and the exit code is 1.
param(
    [string]$InstallPath = (Join-Path (Join-Path $(if ($env:LOCALAPPDATA) { $env:LOCALAPPDATA } else { [Environment]::GetFolderPath('LocalApplicationData') }) 'Programs') 'KC Kasir'),
    [switch]$NoLaunch,
    [switch]$NoShortcuts
)
$ErrorActionPreference = 'Stop'
# Windows PowerShell 5.1 has no $IsWindows.
$windows = $PSVersionTable.PSEdition -ne 'Core' -or $IsWindows
try {
    New-Item -ItemType Directory -Force -Path $InstallPath | Out-Null
    Get-ChildItem -LiteralPath $PSScriptRoot -Force | Where-Object { $_.Name -ne 'install.ps1' } |
        Copy-Item -Destination $InstallPath -Recurse -Force
    $exe = Join-Path $InstallPath 'RalnoTec.exe'
    if (-not (Test-Path -LiteralPath $exe)) { throw "RalnoTec.exe tidak ada di paket pemasangan." }
    # Unpacked files lose their mode bits; the launchers (runtime/node.exe and the like) need x.
    if (-not $windows) {
        chmod +x @(Get-ChildItem -LiteralPath $InstallPath -Recurse -Filter *.exe | ForEach-Object { $_.FullName })
        if ($LASTEXITCODE) { throw "chmod gagal di $InstallPath." }
    }
    if (-not $NoShortcuts) {
        if ($windows) {
            $shell = New-Object -ComObject WScript.Shell
            foreach ($folder in [Environment]::GetFolderPath('Desktop'), [Environment]::GetFolderPath('Programs')) {
                $link = $shell.CreateShortcut((Join-Path $folder 'KC Kasir.lnk'))
                $link.TargetPath = $exe; $link.WorkingDirectory = $InstallPath; $link.Save()
            }
        } else {
            $apps = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'applications'
            New-Item -ItemType Directory -Force -Path $apps | Out-Null
            Set-Content -LiteralPath (Join-Path $apps 'kc-kasir.desktop') -Value @(
                '[Desktop Entry]', 'Type=Application', 'Name=KC Kasir',
                "Path=$InstallPath", "Exec=mono `"$exe`"")
        }
    }
    if (-not $NoLaunch) {
        if ($windows) { Start-Process -FilePath $exe -WorkingDirectory $InstallPath }
        # The standard streams are detached so Setup's error pipe closes when this script ends.
        else { Start-Process -FilePath sh -ArgumentList '-c "exec mono RalnoTec.exe </dev/null >/dev/null 2>&1"' -WorkingDirectory $InstallPath }
    }
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
