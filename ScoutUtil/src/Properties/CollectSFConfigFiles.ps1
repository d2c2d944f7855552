# Copies the StoreFront configuration files (web.config of every StoreFront site and the Store
# configuration folders under inetpub) into $OutputFolder, keeping their relative paths.
param([String]$OutputFolder)
$root = 'C:\inetpub\wwwroot\Obrotro'
New-Item -ItemType Directory -Force -Path $OutputFolder | Out-Null
Get-ChildItem -Path $root -Recurse -Include web.config, *.xml -ErrorAction SilentlyContinue | ForEach-Object {
    $target = Join-Path $OutputFolder $_.FullName.Substring($root.Length)
    New-Item -ItemType Directory -Force -Path (Split-Path $target) | Out-Null
    Copy-Item -Path $_.FullName -Destination $target -Force
}
