# Установка обновления клиента (запускает ClientUpdate.Install): дождаться выхода старой программы,
# сверить SHA-256 скачанного файла, заменить программу и запустить её. Не сошлось — удалить скачанное
# и запустить прежнюю программу.
$ErrorActionPreference = 'Stop'
$target = $env:SYDATIA_UPDATE_TARGET
$stage = $env:SYDATIA_UPDATE_STAGE
try { Wait-Process -Id ([int]$env:SYDATIA_UPDATE_PID) -ErrorAction SilentlyContinue } catch { }
$hash = (Get-FileHash -Algorithm SHA256 -LiteralPath $stage).Hash
if ($hash -eq $env:SYDATIA_UPDATE_HASH) {
    Move-Item -LiteralPath $stage -Destination $target -Force
} else {
    Remove-Item -LiteralPath $stage -Force -ErrorAction SilentlyContinue
}
Start-Process -FilePath $target
