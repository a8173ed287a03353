# Stand-in for the prerequisites installer, which is not part of this project: it installs nothing.
param([switch]$DesktopOnly)
Write-Output "bootstrap-windows.ps1 stand-in for the prerequisites installer: installs nothing here; DesktopOnly=$DesktopOnly"
exit 0
