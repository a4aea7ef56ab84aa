# Finishes a restore that an installed setup handed off to a temporary copy of itself. Started by
# that copy (ZalsaVex.exe --uninstall) when its window closes, with its process id: waits for it to
# exit, then deletes the files copies.txt lists, copies.txt, this script, and the folders left empty.
param([int]$SetupId)
$ErrorActionPreference = 'SilentlyContinue'
Wait-Process -Id $SetupId -Timeout 60
$folder = $PSScriptRoot
$files = @(Get-Content -LiteralPath (Join-Path $folder 'copies.txt')) + 'copies.txt' + (Split-Path -Leaf $PSCommandPath)
foreach ($relative in $files) {
    # Only files inside the copy are deleted, whatever the list says.
    $path = [IO.Path]::GetFullPath((Join-Path $folder $relative))
    if ($path.StartsWith($folder + [IO.Path]::DirectorySeparatorChar)) { Remove-Item -LiteralPath $path -Force }
}
# Deepest folders first, so a parent emptied by removing its child goes too; the copy's own folder last.
$levels = @(Get-ChildItem -LiteralPath $folder -Directory -Recurse | ForEach-Object FullName | Sort-Object Length -Descending) + $folder
foreach ($level in $levels) {
    if (-not (Get-ChildItem -LiteralPath $level -Force)) { Remove-Item -LiteralPath $level -Force }
}
