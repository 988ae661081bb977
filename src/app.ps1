# The user interface, run by Launcher on its STA thread with the values it hands
# in (appDataRoot, appExePath, appShowEvent, ...). It draws a floating toolbar and a subtitle window
# over the game; the program's C# services do the reading, updates and recording.
Add-Type -AssemblyName System.Windows.Forms, System.Drawing

# Settings: config.json may hold SourceLanguage, ReadMode (story, general or custom) and
# CustomFilter (ink, outline or dark), each falling back to its default.
$config = [IO.File]::ReadAllText((Join-Path $appDataRoot 'config.json'), [Text.Encoding]::UTF8) | ConvertFrom-Json
function Get-Setting($name, $default) { if ($config.PSObject.Properties[$name]) { $config.$name } else { $default } }
$sourceLang = Get-Setting 'SourceLanguage' 'en'
$customRule = Get-Setting 'CustomFilter' 'ink'
$readMode = if ($trialUseLegacyOcr) { 'general' } elseif ($appReadModeOverride) { $appReadModeOverride } else { Get-Setting 'ReadMode' 'story' }
$screen = [Windows.Forms.Screen]::PrimaryScreen.Bounds
$sourceRect = New-Object Drawing.Rectangle($screen.X, ($screen.Y + [int]($screen.Height * 2 / 3)), $screen.Width, [int]($screen.Height / 3))
$frames = New-Object SubtitlePixels13
$paused = $true
$started = $false
$single = $false
$voiceOn = $false
$speech = $null
$speakText = $null
$subtitlesOn = $true
$subtitleLastText = ''
$subSizes = @(16, 20, 24, 30, 38)
$subSize = 3
$barDim = $false
$barPage = $null
$autoMenuEnabled = $false
$autoFrame = $null
$autoScanJob = $null
$quick = $null
$reader = $null
$pageWorker = $null
$lastRead = $null
$traceId = $null
$updateWanted = $false
$fontHandles = New-Object Collections.ArrayList

[CyvetiaOcr]::Configure((Join-Path $appDataRoot 'thai-ocr'))
[CyvetiaOcr]::Warm($sourceLang)

# Text helpers; the reading workers get copies of them.
function Repair-ComicText {
    param([string]$text)
    $text = [regex]::Replace($text, '(\w)-[ \t]*\r?\n\s*(\w)', '$1$2')
    $text = [regex]::Replace($text, '\s+', ' ').Trim()
    if ($text -cmatch '[A-Z]' -and $text -cnotmatch '[a-z]') {
        $text = $text.ToLowerInvariant()
        $text = [regex]::Replace($text, '(^|[.!?]\s+)([a-z])', { param($m) $m.Groups[1].Value + $m.Groups[2].Value.ToUpperInvariant() })
        $text = [regex]::Replace($text, '\bi\b', 'I')
    }
    $text
}

# Glossary and library entries: one "source term = Thai term" a line, "#" starting a comment.
function Read-Terms {
    param([string]$text)
    foreach ($line in ($text -split "\r?\n")) {
        $line = $line.Trim()
        $at = $line.IndexOf('=')
        if ($line.StartsWith('#') -or $at -lt 1) { continue }
        $source = $line.Substring(0, $at).Trim()
        $thai = $line.Substring($at + 1).Trim()
        if ($thai) { , @($source, $thai) }
    }
}

function Use-Terms {
    param([string]$text, $terms)
    foreach ($term in $terms) {
        $text = [regex]::Replace($text, '(?<!\w)' + [regex]::Escape($term[0]) + '(?!\w)', $term[1].Replace('$', '$$'), 'IgnoreCase')
    }
    $text
}

# Google's reply is a JSON array whose first element lists [translated, original, ...] segments.
function Read-GoogleReply {
    param([string]$json)
    $reply = $json | ConvertFrom-Json
    (@($reply[0]) | ForEach-Object { $_[0] }) -join ''
}

function Get-Translation {
    param([string]$text, $terms)
    if (-not $text.Trim()) { return '' }
    $client = New-Object Net.WebClient
    $client.Encoding = [Text.Encoding]::UTF8
    try {
        Read-GoogleReply $client.DownloadString('https://translate.googleapis.com/translate_a/single?client=gtx&sl=auto&tl=th&dt=t&q=' + [Uri]::EscapeDataString((Use-Terms $text $terms)))
    } finally { $client.Dispose() }
}

# The OCR dispatch: story mode reads dialogue rows, general mode the whole picture, and custom mode
# the picture after the configured dialogue filter.
function Get-LineReading {
    param($picture, [string]$mode, [string]$language, [string]$rule)
    if ($mode -eq 'story') {
        $result = [CyvetiaOcr]::ReadStory($picture, $language)
    } else {
        if ($mode -eq 'custom') {
            $picture = $picture.Clone()
            if ($rule -eq 'outline') { [void][FastDialogueFilter]::ApplyOutline($picture) }
            elseif ($rule -eq 'dark') { [void][FastDialogueFilter]::Apply($picture) }
            else { [void][FastDialogueFilter]::ApplyInk($picture) }
        }
        $result = [CyvetiaOcr]::Read($picture, $language)
    }
    (@($result.Lines) | ForEach-Object { $_.Text }) -join "`n"
}

function Expand-Gzip([byte[]]$bytes) {
    $gzip = New-Object IO.Compression.GZipStream((New-Object IO.MemoryStream(, $bytes)), [IO.Compression.CompressionMode]::Decompress)
    $reader = New-Object IO.StreamReader($gzip, [Text.Encoding]::UTF8)
    try { $reader.ReadToEnd() } finally { $reader.Dispose() }
}

# Glossary entries first, then the library's: the verified cache, else the bundled copy.
function Update-Terms {
    $version = ''
    $library = [LibraryService]::LoadCached([ref]$version)
    if (-not $library) { $library = $appLibraryBytes }
    $script:terms = @(Read-Terms ([IO.File]::ReadAllText((Join-Path $appDataRoot 'glossary.txt'), [Text.Encoding]::UTF8)))
    if ($library) { $script:terms += @(Read-Terms (Expand-Gzip $library)) }
}
Update-Terms

# Background workers read and translate off the UI thread; timers collect what they return.
$workerFunctions = (@('Repair-ComicText', 'Use-Terms', 'Read-GoogleReply', 'Get-Translation', 'Get-LineReading') | ForEach-Object { "function $_ {`n" + (Get-Item "function:$_").Definition + "`n}" }) -join "`n"
$readBody = @'
if ($trace) { $log = New-Object Collections.Generic.List[string]; [CyvetiaOcr]::Trace = [Action[string]]{ param($line) $log.Add($line) } }
try { $text = Get-LineReading $picture $mode $language $rule } finally { if ($trace) { [CyvetiaOcr]::Trace = $null } }
try { $thai = Get-Translation $text $terms } catch { $thai = 'แปลไม่สำเร็จ: ' + $_.Exception.Message }
[pscustomobject]@{ Text = $text; Thai = $thai; Log = $log; Picture = $picture }
'@
$pageBody = @'
$result = if ([CyvetiaOcr]::Language($language) -eq 'jpn') { [CyvetiaOcr]::ReadVertical($picture) } else { [CyvetiaOcr]::ReadStory($picture, $language) }
$blocks = foreach ($line in $result.Lines) {
    $left = ($line.Words | ForEach-Object { $_.BoundingRect.X } | Measure-Object -Minimum).Minimum
    $top = ($line.Words | ForEach-Object { $_.BoundingRect.Y } | Measure-Object -Minimum).Minimum
    $right = ($line.Words | ForEach-Object { $_.BoundingRect.X + $_.BoundingRect.Width } | Measure-Object -Maximum).Maximum
    $bottom = ($line.Words | ForEach-Object { $_.BoundingRect.Y + $_.BoundingRect.Height } | Measure-Object -Maximum).Maximum
    try { $thai = Get-Translation (Repair-ComicText $line.Text) $terms } catch { $thai = '' }
    [pscustomobject]@{ Box = [Drawing.Rectangle]::FromLTRB([int]$left, [int]$top, [int]$right, [int]$bottom); Thai = $thai }
}
$picture.Dispose()
[pscustomobject]@{ Blocks = @($blocks) }
'@

function Start-Worker([string]$body, $picture, [string]$mode) {
    $shell = [PowerShell]::Create()
    [void]$shell.AddScript("param(`$picture, `$mode, `$language, `$rule, `$terms, `$trace)`n$workerFunctions`n$body")
    foreach ($argument in @($picture, $mode, $sourceLang, $customRule, $terms, [bool]$traceId)) { [void]$shell.AddArgument($argument) }
    @{ Shell = $shell; Handle = $shell.BeginInvoke() }
}

# Returns nothing while the worker runs, then its last output, or its error as the Thai text.
function Receive-Worker($worker) {
    if (-not $worker.Handle.IsCompleted) { return }
    try { $out = $worker.Shell.EndInvoke($worker.Handle); $out[$out.Count - 1] }
    catch { [pscustomobject]@{ Text = ''; Thai = 'แปลไม่สำเร็จ: ' + $_.Exception.Message; Log = $null; Picture = $null; Blocks = @() } }
    finally { [SubtitlePixels13]::DisposeWorkerAsync($worker.Shell) }
}

function Get-ScreenPicture($rect) {
    $picture = New-Object Drawing.Bitmap($rect.Width, $rect.Height)
    $graphics = [Drawing.Graphics]::FromImage($picture)
    try { $graphics.CopyFromScreen($rect.Location, [Drawing.Point]::Empty, $rect.Size) } finally { $graphics.Dispose() }
    $picture
}

function Get-FrozenPicture($rect) {
    $inside = $rect
    $inside.Offset(-[Windows.Forms.SystemInformation]::VirtualScreen.X, -[Windows.Forms.SystemInformation]::VirtualScreen.Y)
    $script:frozenShot.Clone($inside, [Drawing.Imaging.PixelFormat]::Format32bppArgb)
}

# A full-screen picker: drag a rectangle over the shot (or the dimmed screen); Escape cancels.
function Select-ScreenArea($shot) {
    $bounds = [Windows.Forms.SystemInformation]::VirtualScreen
    $picker = New-Object Windows.Forms.Form
    $picker.FormBorderStyle = 'None'; $picker.StartPosition = 'Manual'; $picker.Bounds = $bounds
    $picker.TopMost = $true; $picker.ShowInTaskbar = $false; $picker.KeyPreview = $true
    $picker.Cursor = [Windows.Forms.Cursors]::Cross
    if ($shot) { $picker.BackgroundImage = $shot } else { $picker.BackColor = [Drawing.Color]::Black; $picker.Opacity = 0.35 }
    $drag = @{ Start = $null; Rect = $null }
    $picker.Add_MouseDown({ param($sender, $e) $drag.Start = $e.Location })
    $picker.Add_MouseMove({ param($sender, $e)
        if ($drag.Start) {
            $drag.Rect = [Drawing.Rectangle]::FromLTRB([Math]::Min($drag.Start.X, $e.X), [Math]::Min($drag.Start.Y, $e.Y), [Math]::Max($drag.Start.X, $e.X), [Math]::Max($drag.Start.Y, $e.Y))
            $picker.Invalidate()
        } })
    $picker.Add_MouseUp({ $picker.Close() })
    $picker.Add_KeyDown({ param($sender, $e) if ($e.KeyCode -eq 'Escape') { $drag.Rect = $null; $picker.Close() } })
    $picker.Add_Paint({ param($sender, $e) if ($drag.Rect) { $e.Graphics.DrawRectangle([Drawing.Pens]::Red, $drag.Rect) } })
    [void]$picker.ShowDialog()
    $picker.Dispose()
    if ($drag.Rect -and $drag.Rect.Width -gt 4 -and $drag.Rect.Height -gt 4) {
        $area = $drag.Rect
        $area.Offset($bounds.Location)
        $area
    }
}

# Fonts handed in as bytes, else the named system font; the list keeps them alive.
function New-FontFamily($fonts, [string]$fallback) {
    $collection = New-Object Drawing.Text.PrivateFontCollection
    foreach ($bytes in $fonts) {
        if (-not $bytes) { continue }
        $pinned = [Runtime.InteropServices.GCHandle]::Alloc($bytes, 'Pinned')
        [void]$fontHandles.Add($pinned)
        $collection.AddMemoryFont($pinned.AddrOfPinnedObject(), $bytes.Length)
    }
    [void]$fontHandles.Add($collection)
    if ($collection.Families.Count -gt 0) { $collection.Families[0] } else { $fallback }
}
$subFamily = New-FontFamily $appSubFonts.Values 'Leelawadee UI'
$comicFamily = New-FontFamily $appComicFonts 'Leelawadee UI'
function New-Font($family, [float]$size) { New-Object Drawing.Font($family, $size, [Drawing.FontStyle]::Bold, [Drawing.GraphicsUnit]::Point) }

# Subtitles: the window keeps its centre when its text or size changes.
function Show-SubtitleText {
    $subView.Text = $subtitleLastText
    $subForm.ClientSize = $subView.PreferredSize
    $subForm.Location = New-Object Drawing.Point(($subCentre.X - [int]($subForm.Width / 2)), ($subCentre.Y - [int]($subForm.Height / 2)))
}

# Hold shows the text without speaking it.
function Set-Subtitle([string]$text, [bool]$hold = $false) {
    $script:subtitleLastText = $text
    if ($voiceOn -and -not $hold) { $script:speakText = $text }
    if ($subtitlesOn) { Show-SubtitleText }
}

# Hidden subtitles still record their text and keep the voice as it was (audio only).
function Set-SubtitleVisible([bool]$on) {
    $script:subtitlesOn = $on
    if ($on) { Show-SubtitleText; $subForm.Visible = $true } else { $subForm.Hide() }
}

function Set-Voice([bool]$on) {
    $script:voiceOn = $on
    $barVoice.BackColor = if ($on) { [Drawing.Color]::SteelBlue } else { $bar.BackColor }
    if (-not $on -and $speech) { $speech.SpeakAsyncCancelAll() }
}

function Set-BarFolded([bool]$fold) {
    $bar.Fold($fold)
    $script:barDim = $bar.Dimmed
}

function Start-Trace {
    [void][SubtitleTrace]::Start((Join-Path $appDataRoot 'subtitle-traces'), $sourceRect, $subForm.Bounds)
    $script:traceId = [SubtitleTrace]::SessionId
    $script:traceBadge = New-Object SubtitleTraceBadge
    $traceBadge.Location = New-Object Drawing.Point(($screen.Right - $traceBadge.Width - 8), ($screen.Top + 8))
    $traceBadge.Show()
}

function Stop-Trace {
    [SubtitleTrace]::Stop()
    $traceBadge.Close()
    $script:traceId = $null
}

# Live reading: starts, then pauses and resumes.
function Switch-Reading {
    if ($paused) {
        $script:paused = $false
        $script:started = $true
        if ($diagnosticMode) { Start-Trace }
        $barRead.Glyph = 'Pause'
        $timer.Start()
    } else {
        $script:paused = $true
        $timer.Stop()
        $barRead.Glyph = 'Play'
        if ($traceId) { Stop-Trace }
    }
}

function Show-Reading($done) {
    if ($traceId -and $done.Picture) {
        foreach ($line in @($done.Log)) { if ($line) { [SubtitleTrace]::EventFor($traceId, 'ocr', $line, '') } }
        [void][SubtitleTrace]::OcrImage($traceId, $done.Picture, $sourceRect.ToString(), $done.Text)
    }
    if ($done.Picture) { $done.Picture.Dispose() }
    if ($done.Text -and $done.Text -ne $lastRead) { $script:lastRead = $done.Text; Set-Subtitle $done.Thai }
}

# F2 quick read: freeze the screen, pick an area, then read and translate it in the background.
function Start-QuickSelect {
    $script:frozenShot = Get-ScreenPicture ([Windows.Forms.SystemInformation]::VirtualScreen)
    $area = Select-ScreenArea $frozenShot
    if ($area) { Start-Quick $area }
}

function Start-Quick($rect) {
    if ($quick -and $quick.Form) { $quick.Form.Close() }
    $script:quick = @{ Phase = 'Reading'; Form = $null; Rect = $rect; Worker = (Start-Worker $readBody (Get-FrozenPicture $rect) 'general') }
}

function Show-Quick($done) {
    $window = New-Object ThanksForm
    $window.FormBorderStyle = 'None'; $window.TopMost = $true; $window.ShowInTaskbar = $false; $window.StartPosition = 'Manual'
    $window.BackColor = [Drawing.Color]::FromArgb(24, 24, 28); $window.Padding = New-Object Windows.Forms.Padding(10)
    $original = New-Object Windows.Forms.Label -Property @{ Text = $done.Text; AutoSize = $true; ForeColor = [Drawing.Color]::Silver; Location = (New-Object Drawing.Point(10, 10)); MaximumSize = (New-Object Drawing.Size(700, 0)) }
    $thai = New-Object Windows.Forms.Label -Property @{ Text = $done.Thai; AutoSize = $true; ForeColor = [Drawing.Color]::White; Font = (New-Font $subFamily 16); MaximumSize = (New-Object Drawing.Size(700, 0)) }
    $window.Controls.AddRange(@($original, $thai))
    $thai.Location = New-Object Drawing.Point(10, ($original.Bottom + 8))
    $window.ClientSize = New-Object Drawing.Size(([Math]::Max($original.Right, $thai.Right) + 10), ($thai.Bottom + 10))
    $window.Location = New-Object Drawing.Point($quick.Rect.Left, $quick.Rect.Bottom)
    foreach ($control in @($window, $original, $thai)) { $control.Add_Click({ $quick.Form.Close() }) }
    $window.Show()
    $quick.Form = $window
    $quick.Phase = 'Shown'
}

# Full-page translation: the whole screen read and each line drawn over in Thai until clicked.
function Switch-Page {
    if ($barPage) { $barPage.Close(); $script:barPage = $null; return }
    if (-not $pageWorker) { $script:pageWorker = Start-Worker $pageBody (Get-ScreenPicture $screen) '' }
}

function Show-Page($done) {
    $page = New-Object ThanksForm
    $page.FormBorderStyle = 'None'; $page.TopMost = $true; $page.ShowInTaskbar = $false; $page.StartPosition = 'Manual'
    $page.Bounds = $screen; $page.BackColor = [Drawing.Color]::Magenta; $page.TransparencyKey = [Drawing.Color]::Magenta
    $page.Tag = $done.Blocks
    $page.Add_Paint({ param($sender, $e)
        foreach ($block in $sender.Tag) {
            $e.Graphics.FillRectangle([Drawing.Brushes]::White, $block.Box)
            $font = New-Object Drawing.Font($comicFamily, [float][Math]::Max(8, $block.Box.Height * 0.55), [Drawing.GraphicsUnit]::Pixel)
            $e.Graphics.DrawString($block.Thai, $font, [Drawing.Brushes]::Black, [Drawing.RectangleF]$block.Box)
            $font.Dispose()
        } })
    $page.Add_Click({ Switch-Page })
    $page.Show()
    $script:barPage = $page
}

# Selected-area Auto: pick a frame, then read it again whenever its text changes.
function Switch-AutoFrame {
    if ($autoScanJob) { $script:autoScanJob = $null; $barAutoFrame.BackColor = $bar.BackColor; return }
    $script:autoFrame = Select-ScreenArea $null
    Start-AutoMenuScan
}

function Start-AutoMenuScan {
    if (-not $autoFrame) { return }
    $script:autoScanJob = @{ Rect = $autoFrame; Mask = $null; Worker = $null }
    $barAutoFrame.BackColor = [Drawing.Color]::SteelBlue
}

function Step-AutoScan {
    if ($autoScanJob.Worker) {
        $done = Receive-Worker $autoScanJob.Worker
        if ($done) { $autoScanJob.Worker = $null; if ($done.Picture) { $done.Picture.Dispose() }; if ($done.Text) { Set-Subtitle $done.Thai } }
        return
    }
    $picture = Get-ScreenPicture $autoScanJob.Rect
    $mask = [LensMask]::Make($picture, 32, 8)
    if ([LensMask]::Density($mask) -gt 0 -and [LensMask]::Diff($mask, $autoScanJob.Mask) -gt 0.2) {
        $autoScanJob.Mask = $mask
        $autoScanJob.Worker = Start-Worker $readBody $picture $readMode
    } else { $picture.Dispose() }
}

function Show-Thanks {
    $thanks = New-Object ThanksForm
    $thanks.Text = 'Cyvetia Translate'; $thanks.FormBorderStyle = 'FixedToolWindow'; $thanks.TopMost = $true; $thanks.StartPosition = 'CenterScreen'
    $thanks.Icon = [Drawing.Icon]::ExtractAssociatedIcon($appExePath)
    $panel = New-Object Windows.Forms.FlowLayoutPanel -Property @{ FlowDirection = 'TopDown'; AutoSize = $true; Padding = (New-Object Windows.Forms.Padding(12)) }
    if ($appDonateMessageBytes) { $panel.Controls.Add((New-Object Windows.Forms.Label -Property @{ Text = [Text.Encoding]::UTF8.GetString($appDonateMessageBytes); AutoSize = $true; MaximumSize = (New-Object Drawing.Size(360, 0)) })) }
    if ($appDonateQrBytes) { $panel.Controls.Add((New-Object Windows.Forms.PictureBox -Property @{ Image = [Drawing.Image]::FromStream((New-Object IO.MemoryStream(, $appDonateQrBytes))); SizeMode = 'AutoSize' })) }
    $thanks.Controls.Add($panel)
    $thanks.AutoSize = $true; $thanks.AutoSizeMode = 'GrowAndShrink'
    $thanks.Show()
}

# An available update is downloaded, then installed by a helper copy while this copy closes.
function Start-Update {
    if ([UpdateService]::State -eq 'Available') { $script:updateWanted = $true; [UpdateService]::Download() } else { [UpdateService]::Check() }
}

function Close-App {
    $timer.Stop(); $floatTimer.Stop(); $speechTimer.Stop()
    if ($traceId) { Stop-Trace }
    if ($speech) { $speech.Dispose() }
    [CyvetiaOcr]::Shutdown()
    foreach ($window in @($bar, $subForm, $barPage, $(if ($quick) { $quick.Form }))) { if ($window) { $window.Close() } }
    $form.Close()
}

# Live reading: skip repeated or blank frames, read the rest in a worker, show the Thai text.
$timer = New-Object Windows.Forms.Timer
$timer.Interval = 400
$timer.Add_Tick({
    if ($reader) {
        $done = Receive-Worker $reader
        if ($done) { $script:reader = $null; Show-Reading $done }
        return
    }
    $picture = Get-ScreenPicture $sourceRect
    if ($frames.SameFrame($picture) -or [SubtitlePixels13]::IsUniform($picture)) { $picture.Dispose(); return }
    $script:reader = Start-Worker $readBody $picture $readMode
})

# Speaks the newest subtitle, cutting off the one before.
$speechTimer = New-Object Windows.Forms.Timer
$speechTimer.Interval = 300
$speechTimer.Add_Tick({
    if (-not $speakText) { return }
    if (-not $speech) {
        Add-Type -AssemblyName System.Speech
        $script:speech = New-Object System.Speech.Synthesis.SpeechSynthesizer
        foreach ($voice in $speech.GetInstalledVoices()) { if ($voice.VoiceInfo.Culture.Name -eq 'th-TH') { $speech.SelectVoice($voice.VoiceInfo.Name) } }
    }
    $speech.SpeakAsyncCancelAll()
    [void]$speech.SpeakAsync($speakText)
    $script:speakText = $null
})

# Polls what arrives from outside the UI thread: a second launch, workers, updates, the library.
$floatTimer = New-Object Windows.Forms.Timer
$floatTimer.Interval = 250
$floatTimer.Add_Tick({
    if ($appShowEvent -and $appShowEvent.WaitOne(0)) { $bar.Show(); Set-BarFolded $false; $bar.BringToFront() }
    if ($quick -and $quick.Worker) {
        $done = Receive-Worker $quick.Worker
        if ($done) { $quick.Worker = $null; if ($done.Picture) { $done.Picture.Dispose() }; Show-Quick $done }
    }
    if ($pageWorker) {
        $done = Receive-Worker $pageWorker
        if ($done) { $script:pageWorker = $null; Show-Page $done }
    }
    if ($autoScanJob) { Step-AutoScan }
    if ([LibraryService]::Updated) { [LibraryService]::Updated = $false; Update-Terms }
    $state = [UpdateService]::State
    $barUpdate.BackColor = if ($state -eq 'Available' -or $state -eq 'Ready') { [Drawing.Color]::DarkGreen } else { $bar.BackColor }
    if ($state -eq 'Error') { $script:updateWanted = $false }
    if ($updateWanted -and $state -eq 'Ready') {
        $script:updateWanted = $false
        [UpdateService]::StartInstall()
        [UpdateService]::ForceExitSoon()
        Close-App
    }
})

function Enter-SingleMode {
    $script:single = $true
    $script:bar = [FloatingBar]::new($appLogoBytes, $appLogoFoldedBytes)
    $script:barRead = $bar.AddButton(1, 'Play', 'เริ่ม / หยุดแปล (F9)')
    [void]$bar.AddButton(2, 'Camera', 'แปลด่วน (F2)')
    [void]$bar.AddButton(3, 'SelectAll', 'เลือกบริเวณซับ (F3)')
    $script:barVoice = $bar.AddButton(4, 'Megaphone', 'อ่านออกเสียง (F4)')
    [void]$bar.AddButton(5, 'FontSize', 'ขนาดซับ (F5)')
    [void]$bar.AddButton(6, 'ClosedCaption', 'แสดง / ซ่อนซับ (F6)')
    [void]$bar.AddButton(8, 'Page', 'แปลทั้งหน้า (F8)')
    [void]$bar.AddButton(9, 'View', 'ถนอมสายตา')
    [void]$bar.AddButton(10, 'TouchPointer', 'คลิกทะลุ (F10)')
    $script:barUpdate = $bar.AddButton(11, 'Sync', 'อัปเดต')
    $script:barDonate = $bar.AddButton(12, 'Heart', 'สนับสนุน')
    $script:barAutoFrame = $bar.AddButton(14, 'Refresh', 'แปลอัตโนมัติในกรอบที่เลือก')
    $script:barDo = @{
        1 = { Switch-Reading }
        2 = { Start-QuickSelect }
        3 = { $area = Select-ScreenArea $null; if ($area) { $script:sourceRect = $area; [SubtitleTrace]::Areas($sourceRect, $subForm.Bounds) } }
        4 = { Set-Voice (-not $voiceOn) }
        5 = { $script:subSize = $subSize % $subSizes.Count + 1; $subView.Font = New-Font $subFamily $subSizes[$subSize - 1]; if ($subtitlesOn) { Show-SubtitleText } }
        6 = { Set-SubtitleVisible (-not $subtitlesOn) }
        8 = { Switch-Page }
        9 = { $script:barDim = -not $bar.Dimmed; $bar.Dimmed = $barDim }
        10 = { $bar.SetInteractive(-not $bar.InteractiveMode) }
        11 = { Start-Update }
        12 = { Show-Thanks }
        14 = { Switch-AutoFrame }
    }
    $script:barKeys = @{ 1 = 'F9'; 2 = 'F2'; 3 = 'F3'; 4 = 'F4'; 5 = 'F5'; 6 = 'F6'; 8 = 'F8'; 10 = 'F10' }
    $bar.Add_Pressed({ param($id) & $barDo[$id] })
    $bar.CloseButton.Add_Click({ Close-App })
    $bar.Location = New-Object Drawing.Point(($screen.X + [int](($screen.Width - $bar.Width) / 2)), ($screen.Y + 8))

    $script:subForm = New-Object ThanksForm
    $subForm.FormBorderStyle = 'None'; $subForm.TopMost = $true; $subForm.ShowInTaskbar = $false; $subForm.StartPosition = 'Manual'
    $subForm.BackColor = [Drawing.Color]::Black; $subForm.Opacity = 0.85
    $script:subView = New-Object Windows.Forms.Label -Property @{ AutoSize = $true; ForeColor = [Drawing.Color]::White; Padding = (New-Object Windows.Forms.Padding(10)); MaximumSize = (New-Object Drawing.Size([int]($screen.Width * 0.8), 0)) }
    $subView.Font = New-Font $subFamily $subSizes[$subSize - 1]
    $subForm.Controls.Add($subView)
    $script:subCentre = New-Object Drawing.Point(($screen.X + [int]($screen.Width / 2)), ($screen.Y + [int]($screen.Height * 0.15)))
    Show-SubtitleText

    $bar.Show()
    $subForm.Show()
    foreach ($number in ($barKeys.Keys | Sort-Object)) { $bar.AddHotKey($number, [Windows.Forms.Keys]$barKeys[$number]) }
    [StartSplash]::Close()
    $floatTimer.Start()
    $speechTimer.Start()
    [UpdateService]::Check()
    [LibraryService]::CheckNow()
    if ($appUpdateReadyPath) {
        [UpdateService]::SignalReady($appUpdateReadyPath)
        if ($appNotesText) { [void][Windows.Forms.MessageBox]::Show($appNotesText, 'Cyvetia Translate') }
    }
}

# The hidden lifetime host: never seen, and Application.Run ends when Close-App closes it.
$form = New-Object Windows.Forms.Form
$form.ShowInTaskbar = $false
$form.FormBorderStyle = 'None'
$form.Opacity = 0
$form.StartPosition = 'Manual'
$form.Size = New-Object Drawing.Size(1, 1)
$form.Add_Shown({ $form.Hide() })
# Start the floating toolbar without a main menu.
$form.Add_Load({ Enter-SingleMode })
[System.Windows.Forms.Application]::Run($form)
