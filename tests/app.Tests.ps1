# Checks the UI script with PowerShell 7: it parses, defines what Launcher's test texts call, holds
# the texts Launcher finds or replaces, and its text functions give the expected results.
$ErrorActionPreference = 'Stop'
$path = Join-Path $PSScriptRoot '../src/app.ps1'
$source = [IO.File]::ReadAllText($path)
$tokens = $null; $errors = $null
$ast = [System.Management.Automation.Language.Parser]::ParseFile($path, [ref]$tokens, [ref]$errors)
$script:passed = 0; $script:failed = 0
function Check([string]$label, [scriptblock]$test) {
    try { if (& $test) { $script:passed++ } else { $script:failed++; Write-Host "FAIL: $label" } }
    catch { $script:failed++; Write-Host "FAIL: $label ($($_.Exception.Message))" }
}

Check 'the script parses' { $errors.Count -eq 0 }
$functions = $ast.FindAll({ param($node) $node -is [System.Management.Automation.Language.FunctionDefinitionAst] }, $true)
$names = @($functions | ForEach-Object { $_.Name })
foreach ($name in 'Enter-SingleMode', 'Switch-Reading', 'Get-LineReading', 'Repair-ComicText', 'Set-Voice', 'Set-SubtitleVisible', 'Set-Subtitle', 'Start-AutoMenuScan', 'Set-BarFolded', 'Start-Quick', 'Get-FrozenPicture', 'Close-App') {
    Check "defines $name" { $names -contains $name }
}
foreach ($text in '# Start the floating toolbar without a main menu.', '$form.Add_Load({ Enter-SingleMode })', '$bar.Show()', '$subForm.Show()') {
    Check "holds $text" { $source.Contains($text) }
}
Check 'ends with Application.Run of the host' { $source.TrimEnd().EndsWith('[System.Windows.Forms.Application]::Run($form)') }

# The text functions, loaded from the syntax tree and run.
foreach ($function in $functions) { if ('Repair-ComicText', 'Read-Terms', 'Use-Terms', 'Read-GoogleReply' -contains $function.Name) { . ([scriptblock]::Create($function.Extent.Text)) } }
Check 'comic text: hyphenated breaks joined, capitals in sentence case, spaces collapsed' {
    (Repair-ComicText "WHERE IS THE TREA-`nSURE?   I   LOST IT.") -ceq 'Where is the treasure? I lost it.'
}
Check 'comic text: mixed case is left as it is' { (Repair-ComicText "Hello  there`nFriend") -ceq 'Hello there Friend' }
$terms = @(Read-Terms "# One entry a line: source term = Thai term`n`nsword = ดาบ`r`nDark Lord = จอมมาร`nbroken line`n = no source")
Check 'terms: comments, blank and broken lines are skipped' { $terms.Count -eq 2 -and $terms[1][0] -eq 'Dark Lord' -and $terms[1][1] -eq 'จอมมาร' }
Check 'terms: whole words, any case, glossary before library' {
    (Use-Terms 'The dark lord took the Sword, not the swordsman.' ($terms + @(, @('swordsman', 'นักดาบ')))) -eq 'The จอมมาร took the ดาบ, not the นักดาบ.'
}
Check 'google reply: segments joined' {
    (Read-GoogleReply '[[["สวัสดี ","Hello, ",null,null,10],["ยินดีต้อนรับ","welcome",null,null,10]],null,"en"]') -eq 'สวัสดี ยินดีต้อนรับ'
}
Check 'google reply: a single segment' { (Read-GoogleReply '[[["หมู่บ้าน","village",null,null,10]],null,"en"]') -eq 'หมู่บ้าน' }
# The workers get the functions they need as text; each must come back whole.
foreach ($name in 'Repair-ComicText', 'Use-Terms', 'Read-GoogleReply') {
    Check "$name survives the copy into a worker" { (Get-Item "function:$name").Definition.Contains('param(') }
}

"$passed passed, $failed failed"
if ($failed -gt 0) { exit 1 }
