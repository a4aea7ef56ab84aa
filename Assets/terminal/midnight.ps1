# The Midnight prompt, loaded by the kit's Terminal profile and by the PowerShell 7 profile block:
# a greeting, then for each prompt the time, a diamond and the path, and "seltabex>" below them.
Write-Host 'Welcome back, Darling.' -ForegroundColor Magenta
function global:prompt {
    $path = $PWD.Path
    if ($path.StartsWith($HOME)) { $path = '~' + $path.Substring($HOME.Length) }
    Write-Host ((Get-Date).ToString('h:mm tt').ToLower() + '  ') -NoNewline -ForegroundColor DarkGray
    Write-Host ([string][char]0x2666 + '  ') -NoNewline -ForegroundColor Cyan
    Write-Host $path -ForegroundColor Yellow
    'seltabex> '
}
