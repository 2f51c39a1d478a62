# 丁丁看图 PDF fallback renderer, run by PdfService with Windows PowerShell 5.1 when neither
# in-process engine renders. It uses the same engine as WindowsPdfRenderer (Windows.Data.Pdf).
#   -Pdf FILE -Page N -Width W -Out PNG
#       renders page N (1-based) W pixels wide; prints PAGES=<count> and SIZE=<w>|<h>.
#   -Pdf FILE -OutDir DIR -Start S -End E -Width W [-SkipExisting]
#       renders pages S..min(E, count) to DIR\p<page>@<W>.png; prints PAGE=<page>, then FILE=<path>.
# Failures go to standard error with exit code 1.
param(
    [string]$Pdf,
    [int]$Page = 1,
    [int]$Width = 1600,
    [string]$Out,
    [string]$OutDir,
    [int]$Start = 1,
    [int]$End = 1,
    [switch]$SkipExisting
)

$ErrorActionPreference = 'Stop'
# The caller reads the output as UTF-8, without a byte order mark.
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false

try {
    Add-Type -AssemblyName System.Runtime.WindowsRuntime
    $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
    $null = [Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf, ContentType = WindowsRuntime]
    $null = [Windows.Storage.Streams.InMemoryRandomAccessStream, Windows.Storage.Streams, ContentType = WindowsRuntime]

    $extensions = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 }
    $asTaskOperation = $extensions | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
    $asTaskAction = $extensions | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncAction' } | Select-Object -First 1

    function Wait-Operation($operation, [Type]$resultType) {
        $task = $asTaskOperation.MakeGenericMethod($resultType).Invoke($null, @($operation))
        $task.Wait()
        return $task.Result
    }

    function Save-Page($document, [int]$number, [string]$target) {
        $pdfPage = $document.GetPage([uint32]($number - 1))
        $options = New-Object Windows.Data.Pdf.PdfPageRenderOptions
        $options.DestinationWidth = [uint32]$Width
        $memory = New-Object Windows.Storage.Streams.InMemoryRandomAccessStream
        $asTaskAction.Invoke($null, @($pdfPage.RenderToStreamAsync($memory, $options))).Wait()
        # Written beside the target first, so a reader never finds a half-written PNG.
        $partial = $target + '.tmp'
        $source = [System.IO.WindowsRuntimeStreamExtensions]::AsStreamForRead($memory.GetInputStreamAt(0))
        $file = [System.IO.File]::Create($partial)
        try { $source.CopyTo($file) } finally { $file.Dispose(); $source.Dispose() }
        if (Test-Path -LiteralPath $target) { Remove-Item -LiteralPath $target -Force }
        Move-Item -LiteralPath $partial -Destination $target
        return $pdfPage.Size
    }

    $storageFile = Wait-Operation ([Windows.Storage.StorageFile]::GetFileFromPathAsync([System.IO.Path]::GetFullPath($Pdf))) ([Windows.Storage.StorageFile])
    $document = Wait-Operation ([Windows.Data.Pdf.PdfDocument]::LoadFromFileAsync($storageFile)) ([Windows.Data.Pdf.PdfDocument])
    $count = [int]$document.PageCount

    if ($OutDir) {
        $last = [Math]::Min($End, $count)
        for ($number = $Start; $number -le $last; $number++) {
            [Console]::WriteLine('PAGE=' + $number)
            $target = Join-Path $OutDir ('p' + $number + '@' + $Width + '.png')
            $existing = Get-Item -LiteralPath $target -ErrorAction SilentlyContinue
            if (-not ($SkipExisting -and $existing -and $existing.Length -gt 0)) { $null = Save-Page $document $number $target }
            [Console]::WriteLine('FILE=' + $target)
        }
    }
    else {
        if ($Page -lt 1 -or $Page -gt $count) { throw "页码超出 PDF 范围。" }
        $size = Save-Page $document $Page $Out
        $invariant = [System.Globalization.CultureInfo]::InvariantCulture
        [Console]::WriteLine('PAGES=' + $count)
        [Console]::WriteLine('SIZE=' + $size.Width.ToString($invariant) + '|' + $size.Height.ToString($invariant))
    }
    exit 0
}
catch {
    $e = $_.Exception
    while ($e.InnerException) { $e = $e.InnerException }
    [Console]::Error.WriteLine($e.Message)
    exit 1
}
