# 丁丁看图 install script. DingDingSetup.exe extracts it as install-package.ps1 and runs
#   powershell.exe -NoProfile -ExecutionPolicy Bypass -File install-package.ps1 -SourceExe EXE -Guide GUIDE
# The install itself is the viewer's own FenbeTix.Installer. Then the guide is copied beside the
# program and the file associations are registered for the current user (HKCU, no administrator
# rights). Each step prints a ✓ or ! line, and a failed step does not stop the next one. A fatal
# error (the program cannot be loaded or installed) goes to standard error with exit code 1.
param(
    [string]$SourceExe,
    [string]$Guide
)

# The setup reads the output as UTF-8.
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false

try {
    [void][System.Reflection.Assembly]::LoadFrom($SourceExe)
    # $false: the setup itself tells the user to confirm the default app in Settings.
    [Console]::WriteLine([FenbeTix.Installer]::Install($SourceExe, $false))
}
catch {
    [Console]::Error.WriteLine('安装失败：' + $_.Exception.Message)
    exit 1
}

$target = [FenbeTix.Installer]::TargetDirectory
$exe = [FenbeTix.Installer]::TargetExe

try {
    $guideTarget = Join-Path $target '使用说明.txt'
    Copy-Item -LiteralPath $Guide -Destination $guideTarget -Force -ErrorAction Stop
    [Console]::WriteLine('✓ 已复制使用说明：' + $guideTarget)
}
catch {
    [Console]::WriteLine('! 复制使用说明失败：' + $_.Exception.Message)
}

# CreateSubKey opens a key that already exists without touching its other values, so the
# entries of other programs under the same extensions stay as they are.
function Set-UserValue([string]$key, [string]$name, [string]$value) {
    $handle = [Microsoft.Win32.Registry]::CurrentUser.CreateSubKey($key)
    try { $handle.SetValue($name, $value) } finally { $handle.Close() }
}

try {
    $progId = [FenbeTix.Associations]::AppRegistryName
    $capabilities = 'Software\' + $progId + '\Capabilities'
    Set-UserValue ('Software\Classes\' + $progId) '' '丁丁看图'
    Set-UserValue ('Software\Classes\' + $progId + '\shell\open\command') '' ('"' + $exe + '" "%1"')
    Set-UserValue $capabilities 'ApplicationName' '丁丁看图'
    $extensions = [FenbeTix.ImageLoader]::Extensions
    foreach ($extension in $extensions) {
        Set-UserValue ('Software\Classes\' + $extension + '\OpenWithProgids') $progId ''
        Set-UserValue ($capabilities + '\FileAssociations') $extension $progId
    }
    Set-UserValue 'Software\RegisteredApplications' $progId $capabilities
    [Console]::WriteLine('✓ 已注册文件关联：' + ($extensions -join ' '))
}
catch {
    [Console]::WriteLine('! 注册文件关联失败：' + $_.Exception.Message)
}
exit 0
