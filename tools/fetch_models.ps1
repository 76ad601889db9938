# Lädt die sherpa-onnx-Sprachmodelle nach src\Assets\Voice; der Build kopiert sie neben Notch.exe, wo Notch sie
# unter AppContext.BaseDirectory\Assets\Voice liest. Quelle: die Release-Seiten von github.com/k2-fsa/sherpa-onnx
# (Tags "asr-models" und "speaker-recongition-models", so geschrieben bei sherpa-onnx).
#   vad.onnx      Silero-VAD
#   whisper\      Whisper "base", mehrsprachig, int8 (80 Mel-Bänder, Sprache "de")
#   speaker.onnx  Sprecher-Erkennung 3D-Speaker CAM++ (VoxCeleb)
# Vorhandene Dateien werden übersprungen; kws\ und whisper-small\ sind freiwillig und fehlen hier.
# Aufruf: powershell -ExecutionPolicy Bypass -File tools\fetch_models.ps1
param([string]$Target = (Join-Path $PSScriptRoot '..\src\Assets\Voice'))

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'   # mit Fortschrittsbalken lädt PowerShell 5.1 sehr langsam
[Net.ServicePointManager]::SecurityProtocol = 'Tls12'
$base = 'https://github.com/k2-fsa/sherpa-onnx/releases/download'

function Get-Model([string]$Url, [string]$Path) {
    if (Test-Path $Path) { Write-Host "Schon vorhanden: $Path"; return }
    Write-Host "Lade $Url ..."
    Invoke-WebRequest -UseBasicParsing -Uri $Url -OutFile $Path
}

$whisper = Join-Path $Target 'whisper'
New-Item -ItemType Directory -Force -Path $whisper | Out-Null
Get-Model "$base/asr-models/silero_vad.onnx" (Join-Path $Target 'vad.onnx')
Get-Model "$base/speaker-recongition-models/3dspeaker_speech_campplus_sv_en_voxceleb_16k.onnx" (Join-Path $Target 'speaker.onnx')

# Dateien im Archiv (Ordner sherpa-onnx-whisper-base\) und die Namen, die Notch liest
$files = @{ 'base-encoder.int8.onnx' = 'encoder.onnx'; 'base-decoder.int8.onnx' = 'decoder.onnx'; 'base-tokens.txt' = 'tokens.txt' }
if (@($files.Values | Where-Object { -not (Test-Path (Join-Path $whisper $_)) }).Count -gt 0) {
    $tmp = Join-Path ([IO.Path]::GetTempPath()) ('notch-whisper-' + [guid]::NewGuid())
    New-Item -ItemType Directory -Path $tmp | Out-Null
    try {
        $archive = Join-Path $tmp 'sherpa-onnx-whisper-base.tar.bz2'
        Get-Model "$base/asr-models/sherpa-onnx-whisper-base.tar.bz2" $archive
        Write-Host 'Entpacke Whisper ...'
        tar -xjf $archive -C $tmp   # tar.exe gehört seit Windows 10 zu Windows
        if ($LASTEXITCODE -ne 0) { throw "tar ist gescheitert (Code $LASTEXITCODE)." }
        foreach ($name in $files.Keys) {
            Copy-Item -Force (Join-Path $tmp "sherpa-onnx-whisper-base\$name") (Join-Path $whisper $files[$name])
        }
    } finally { Remove-Item -Recurse -Force $tmp -ErrorAction SilentlyContinue }
}
Write-Host "Fertig: $((Resolve-Path $Target).Path)"
