#!/bin/sh
# Stands in for Windows PowerShell: installs the real PowerShell dotnet tool and puts a
# powershell.exe launcher where Setup.exe finds it. Setup.exe starts
# Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"); on Mono
# SystemDirectory is "", so that is the relative name with backslashes. Mono 6.8's Process.Start
# looks that literal name up in the working directory, then in each PATH folder, and then runs
# it with the backslashes turned into slashes. Both names are therefore placed in /usr/local/bin.
set -e
tools=/opt/kc-powershell
if [ ! -x "$tools/pwsh" ]; then
    dotnet tool install PowerShell --version 7.6.10 --tool-path "$tools"
fi
mkdir -p '/usr/local/bin/WindowsPowerShell/v1.0'
printf '#!/bin/sh\nexec %s/pwsh "$@"\n' "$tools" > '/usr/local/bin/WindowsPowerShell/v1.0/powershell.exe'
chmod +x '/usr/local/bin/WindowsPowerShell/v1.0/powershell.exe'
ln -sf 'WindowsPowerShell/v1.0/powershell.exe' '/usr/local/bin/WindowsPowerShell\v1.0\powershell.exe'
