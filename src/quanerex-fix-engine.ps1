<#
    The fix engine of G-Team Helper: the single source of truth for the fixes.
    Engine.cs embeds this script, extracts it to %TEMP%\ValriLor and runs it with Windows
    PowerShell 5.1:
        -Action listallusers | listusers | listapps | bounce | preview | run
        -Fix chrome | printer | adobeoutlook | adobe | office | frozen
        -User <bare name>  -Sid <SID>  -Mode client|tech  -Pids 1204,5388  -NoBounce  -OutFile <file>
    preview and run end with one line @@STATUS:X@@ that Engine.Parse takes and hides:
    OK (done), NOOP (nothing to do), ELEVATE (part of the fix needs an administrator),
    FAIL (error), BLOCKED (a program that had to close first would not, so nothing changed).
    Saved as UTF-8 with a BOM, so that 5.1 reads its Hebrew right.
#>
param(
    [string]$Action = '',
    [string]$Fix = '',
    [string]$User = '',
    [string]$Mode = 'client',
    [string]$Pids = '',
    [string]$Sid = '',
    [switch]$NoBounce,
    [string]$OutFile = ''
)

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
# Engine.cs reads the console as UTF-8 without a BOM.
$Utf8 = New-Object System.Text.UTF8Encoding $false
try { [Console]::OutputEncoding = $Utf8 } catch { }

$script:Lines = New-Object System.Collections.Generic.List[string]
function Say([string]$text) { $script:Lines.Add($text) }

# Writes all that was said, and the status line when one is given, to the console or to
# -OutFile (an elevated run started through runas has no console that the exe can read).
function Finish([string]$status) {
    if ($status) { Say "@@STATUS:$status@@" }
    $text = ($script:Lines -join "`r`n") + "`r`n"
    if ($OutFile) { [IO.File]::WriteAllText($OutFile, $text, $Utf8) }
    else { [Console]::Out.Write($text); [Console]::Out.Flush() }
    exit 0
}

$Identity = [Security.Principal.WindowsIdentity]::GetCurrent()
# Checked, not taken from -Mode: the client's deep fix is elevated too.
$Elevated = (New-Object Security.Principal.WindowsPrincipal $Identity).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
$Me = $Identity.Name
$MySession = (Get-Process -Id $PID).SessionId
$ProfileList = 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList'

# ── the target user ──────────────────────────────────────────

function Get-AccountName([string]$sidText) {
    try { return (New-Object Security.Principal.SecurityIdentifier $sidText).Translate([Security.Principal.NTAccount]).Value }
    catch { return $null }
}

# The user is -Sid, or the SID of -User. Their folder and registry come from that SID, never
# from this process's own environment: an elevated run may run as another account.
function Get-Target {
    $s = $Sid
    if (-not $s -and $User) {
        try { $s = (New-Object Security.Principal.NTAccount $User).Translate([Security.Principal.SecurityIdentifier]).Value }
        catch { return $null }
    }
    if (-not $s) { return $null }
    $account = Get-AccountName $s
    $short = $User
    if (-not $short -and $account) { $short = $account.Split('\')[-1] }
    $dir = (Get-ItemProperty -Path "$ProfileList\$s" -Name ProfileImagePath -ErrorAction SilentlyContinue).ProfileImagePath
    New-Object PSObject -Property @{ Sid = $s; Account = $account; Short = $short; Dir = $dir; Hive = "Registry::HKEY_USERS\$s" }
}

# Elevated: the processes that the user owns, in any session. Not elevated: the processes of
# this session, which are all that a standard user can reach, and only for that user.
function Get-UserProcs($t, [string[]]$names) {
    if ($Elevated) {
        $procs = @(Get-Process -IncludeUserName -ErrorAction SilentlyContinue | Where-Object { $t.Account -and $_.UserName -eq $t.Account })
    }
    elseif ($t.Account -eq $Me) {
        $procs = @(Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $MySession })
    }
    else { $procs = @() }
    if ($names) { $procs = @($procs | Where-Object { $names -contains $_.ProcessName }) }
    $procs
}

function Test-Running($p) { [bool](Get-Process -Id $p.Id -ErrorAction SilentlyContinue) }

function Get-MB($p) { try { [int][math]::Floor($p.WorkingSet64 / 1MB) } catch { 0 } }

function Get-Responding($p) { try { $p.Refresh(); [bool]$p.Responding } catch { $true } }

# One preview line: name (detail) · memory · whether it responds.
function Get-ProcLine([string]$name, [string]$detail, $p) {
    $resp = 'מגיב'; if (-not (Get-Responding $p)) { $resp = 'לא מגיב' }
    '• {0} ({1}) · {2} MB · {3}' -f $name, $detail, (Get-MB $p), $resp
}

# Asks each program to close, waits up to five seconds, then ends what is left.
# Returns the processes that are still running after that.
function Close-Procs($procs) {
    foreach ($p in $procs) { try { [void]$p.CloseMainWindow() } catch { } }
    for ($i = 0; $i -lt 20; $i++) {
        if (-not @($procs | Where-Object { Test-Running $_ })) { break }
        Start-Sleep -Milliseconds 250
    }
    foreach ($p in @($procs | Where-Object { Test-Running $_ })) {
        Stop-Process -Id $p.Id -Force -ErrorAction SilentlyContinue
    }
    Start-Sleep -Milliseconds 500
    @($procs | Where-Object { Test-Running $_ })
}

function Get-SizeText([long]$bytes) { '{0:N1} MB' -f ($bytes / 1MB) }

# ── chrome ───────────────────────────────────────────────────

# What is deleted in each profile. Login Data (passwords), Bookmarks, Preferences and the rest stay.
$ChromeTargets = @(
    'History', 'History-journal', 'Visited Links', 'Top Sites', 'Top Sites-journal',
    'Shortcuts', 'Shortcuts-journal', 'Network Action Predictor', 'Network Action Predictor-journal',
    'DownloadMetadata',
    'Cookies', 'Cookies-journal', 'Network\Cookies', 'Network\Cookies-journal',
    'Cache', 'Code Cache', 'GPUCache', 'DawnCache', 'DawnGraphiteCache', 'DawnWebGPUCache',
    'Service Worker\CacheStorage', 'Service Worker\ScriptCache',
    'Sessions', 'Current Session', 'Current Tabs', 'Last Session', 'Last Tabs'
)

function Get-Bytes([string]$path) {
    $item = Get-Item -LiteralPath $path -Force -ErrorAction SilentlyContinue
    if (-not $item) { return [long]0 }
    if (-not $item.PSIsContainer) { return [long]$item.Length }
    $sum = (Get-ChildItem -LiteralPath $path -Recurse -Force -File -ErrorAction SilentlyContinue | Measure-Object -Property Length -Sum).Sum
    if ($sum) { [long]$sum } else { [long]0 }
}

function Invoke-Chrome($t, [bool]$apply) {
    $profiles = @()
    if ($t.Dir) {
        $root = Join-Path $t.Dir 'AppData\Local\Google\Chrome\User Data'
        $profiles = @(Get-ChildItem -LiteralPath $root -Directory -Force -ErrorAction SilentlyContinue |
            Where-Object { $_.Name -eq 'Default' -or $_.Name -match '^Profile \d+$' })
    }
    $found = @()
    [long]$total = 0
    foreach ($pr in $profiles) {
        foreach ($rel in $ChromeTargets) {
            $path = Join-Path $pr.FullName $rel
            if (Test-Path -LiteralPath $path) {
                $bytes = Get-Bytes $path
                $found += New-Object PSObject -Property @{ Path = $path; Bytes = $bytes }
                $total += $bytes
            }
        }
    }
    if (-not $found) { Say 'אין נתוני Chrome למחיקה אצל המשתמש הזה.'; Finish 'NOOP' }
    $chrome = @(Get-UserProcs $t @('chrome'))

    if (-not $apply) {
        Say ('נמצאו {0} פרופילים של Chrome: {1}' -f $profiles.Count, (($profiles | ForEach-Object { $_.Name }) -join ', '))
        if ($chrome) { Say 'Chrome פתוח כרגע וייסגר לפני הניקוי.' } else { Say 'Chrome סגור.' }
        Say ('יימחקו כ-{0}: היסטוריה, הורדות, עוגיות, מטמון וכרטיסיות שמורות.' -f (Get-SizeText $total))
        Say 'הסיסמאות השמורות והמועדפים יישמרו.'
        Finish 'OK'
    }

    if ($chrome -and @(Close-Procs $chrome)) {
        Say 'Chrome לא נסגר, ולכן לא נמחק דבר. סגור את Chrome ונסה שוב.'
        Finish 'BLOCKED'
    }
    $failed = @()
    [long]$freed = 0
    foreach ($f in $found) {
        try { Remove-Item -LiteralPath $f.Path -Recurse -Force; $freed += $f.Bytes }
        catch { $failed += $f }
    }
    foreach ($pr in $profiles) { Say ('• נוקה הפרופיל {0}' -f $pr.Name) }
    Say ('נמחקו {0} משחר ההיסטוריה: היסטוריה, הורדות, עוגיות, מטמון וכרטיסיות שמורות. הסיסמאות והמועדפים נשמרו.' -f (Get-SizeText $freed))
    if ($failed) {
        Say ('לא ניתן היה למחוק {0} פריטים (ייתכן שקובץ תפוס): {1}' -f $failed.Count, (($failed | ForEach-Object { Split-Path $_.Path -Leaf }) -join ', '))
        Finish 'FAIL'
    }
    Finish 'OK'
}

# ── printer ──────────────────────────────────────────────────

# The user's jobs on every printer; a job belongs to the bare user name that printed it.
function Get-UserJobs($t) {
    $jobs = @()
    foreach ($pr in @(Get-Printer)) {
        try { $jobs += @(Get-PrintJob -PrinterName $pr.Name | Where-Object { $_.UserName -eq $t.Short }) } catch { }
    }
    $jobs
}

function Get-JobKey($j) { '{0}|{1}' -f $j.PrinterName, $j.Id }

function Get-JobLine($j) {
    $state = [string]$j.JobStatus
    if (-not $state) { $state = 'ממתינה' }
    '• {0} · {1} · {2}' -f $j.PrinterName, $j.DocumentName, $state
}

# Stops the print service, deletes the spool files of these jobs only, and starts it again.
function Clear-SpoolFiles($jobs) {
    $dir = (Get-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Print\Printers' -Name DefaultSpoolDirectory -ErrorAction SilentlyContinue).DefaultSpoolDirectory
    if (-not $dir) { $dir = Join-Path $env:SystemRoot 'System32\spool\PRINTERS' }
    Stop-Service -Name Spooler -Force
    try {
        foreach ($j in $jobs) {
            $n = '{0:D5}' -f [int]$j.Id
            foreach ($f in @("$n.SPL", "$n.SHD", "FP$n.SPL", "FP$n.SHD")) {
                Remove-Item -LiteralPath (Join-Path $dir $f) -Force -ErrorAction SilentlyContinue
            }
        }
    }
    finally { Start-Service -Name Spooler }
}

function Invoke-Printer($t, [bool]$apply) {
    try { $jobs = @(Get-UserJobs $t) }
    catch { Say 'שירות ההדפסה אינו פועל, ולכן אי אפשר לקרוא את עבודות ההדפסה.'; Finish 'FAIL' }
    if (-not $jobs) { Say 'אין עבודות הדפסה תקועות.'; Finish 'NOOP' }

    if (-not $apply) {
        Say ('נמצאו {0} עבודות הדפסה של {1}:' -f $jobs.Count, $t.Short)
        foreach ($j in $jobs) { Say (Get-JobLine $j) }
        Say 'עבודות של משתמשים אחרים לא ייפגעו.'
        Finish 'OK'
    }

    foreach ($j in $jobs) {
        try { Remove-PrintJob -InputObject $j } catch { }
    }
    Start-Sleep -Seconds 3
    $keys = @($jobs | ForEach-Object { Get-JobKey $_ })
    $left = @(Get-UserJobs $t | Where-Object { $keys -contains (Get-JobKey $_) })
    $done = $jobs.Count - $left.Count
    if ($done -gt 0) { Say ('בוטלו {0} עבודות הדפסה. עבודות של משתמשים אחרים נשמרו.' -f $done) }
    if (-not $left) { Finish 'OK' }

    foreach ($j in $left) { Say (Get-JobLine $j) }
    if (-not $Elevated) {
        Say ('{0} עבודות נתקעו בתוך שירות ההדפסה. אפשר לשחרר אותן בתיקון לעומק, באישור מנהל.' -f $left.Count)
        Finish 'ELEVATE'
    }
    if ($NoBounce) {
        Say ('{0} עבודות ישוחררו כששירות ההדפסה יופעל מחדש בסוף.' -f $left.Count)
        Finish 'OK'
    }
    Clear-SpoolFiles $left
    Start-Sleep -Seconds 2
    $still = @(Get-UserJobs $t | Where-Object { $keys -contains (Get-JobKey $_) })
    if ($still) {
        Say ('{0} עבודות עדיין תקועות גם אחרי הפעלה מחדש של שירות ההדפסה.' -f $still.Count)
        Finish 'FAIL'
    }
    Say 'שירות ההדפסה הופעל מחדש והעבודות התקועות נמחקו. עבודות של משתמשים אחרים נשמרו.'
    Finish 'OK'
}

# ── adobe in outlook ─────────────────────────────────────────

$MachineAddins = @(
    'HKLM:\SOFTWARE\Microsoft\Office\Outlook\Addins',
    'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Office\Outlook\Addins'
)
# Under the user's hive: each add-in's LoadBehavior, and the policy that locks it off.
$UserAddins = 'Software\Microsoft\Office\Outlook\Addins'
$AddinPolicy = 'Software\Policies\Microsoft\Office\16.0\Outlook\Resiliency\AddinList'

# The user's registry: HKEY_USERS\<SID> while they are signed in, else their NTUSER.DAT loaded
# under a temporary name. Returns that name, to unload, or $null.
function Open-UserHive($t) {
    if (Test-Path -LiteralPath $t.Hive) { return $null }
    $name = 'ValriLor_' + ($t.Sid -replace '\W', '_')
    $dat = Join-Path ([string]$t.Dir) 'NTUSER.DAT'
    $p = Start-Process -FilePath reg.exe -ArgumentList ('load "HKU\{0}" "{1}"' -f $name, $dat) -Wait -PassThru -WindowStyle Hidden
    if ($p.ExitCode -ne 0) { throw 'hive' }
    $t.Hive = "Registry::HKEY_USERS\$name"
    $name
}

function Close-UserHive([string]$name) {
    if (-not $name) { return }
    [GC]::Collect(); [GC]::WaitForPendingFinalizers()
    for ($i = 0; $i -lt 5; $i++) {
        $p = Start-Process -FilePath reg.exe -ArgumentList ('unload "HKU\{0}"' -f $name) -Wait -PassThru -WindowStyle Hidden
        if ($p.ExitCode -eq 0) { return }
        Start-Sleep -Seconds 1
    }
}

function Get-AdobeAddins($t) {
    $ids = @()
    foreach ($root in ($MachineAddins + @("$($t.Hive)\$UserAddins"))) {
        foreach ($k in @(Get-ChildItem -LiteralPath $root -ErrorAction SilentlyContinue)) {
            $id = $k.PSChildName
            if (($id -match '^(PDFM|Adobe|Acro)' -or [string]$k.GetValue('FriendlyName') -match 'Adobe') -and $ids -notcontains $id) { $ids += $id }
        }
    }
    foreach ($id in $ids) {
        $lb = (Get-ItemProperty -LiteralPath "$($t.Hive)\$UserAddins\$id" -Name LoadBehavior -ErrorAction SilentlyContinue).LoadBehavior
        $lock = (Get-ItemProperty -LiteralPath "$($t.Hive)\$AddinPolicy" -Name $id -ErrorAction SilentlyContinue).$id
        New-Object PSObject -Property @{ Id = $id; Off = ($lb -eq 0); Locked = ($lock -eq '0') }
    }
}

function Set-RegValue([string]$key, [string]$name, $value, [string]$type) {
    if (-not (Test-Path -LiteralPath $key)) { New-Item -Path $key -Force | Out-Null }
    New-ItemProperty -LiteralPath $key -Name $name -Value $value -PropertyType $type -Force | Out-Null
}

function Invoke-AdobeOutlook($t, [bool]$apply) {
    try { $hive = Open-UserHive $t }
    catch { Say 'לא ניתן לטעון את הרישום של המשתמש (ייתכן שהוא בשימוש או שחסרות הרשאות מנהל).'; Finish 'FAIL' }
    try {
        $addins = @(Get-AdobeAddins $t)
        if (-not $addins) { Say 'לא נמצא תוסף Adobe ב-Outlook.'; $status = 'NOOP' }
        elseif (-not @($addins | Where-Object { -not ($_.Off -and $_.Locked) })) {
            Say 'תוסף Adobe כבר כבוי ונעול ב-Outlook.'; $status = 'NOOP'
        }
        elseif (-not $apply) {
            Say 'תוספי Adobe ב-Outlook:'
            foreach ($a in $addins) {
                $state = 'פעיל'; if ($a.Off) { $state = 'כבוי' }
                $lock = 'לא נעול'; if ($a.Locked) { $lock = 'נעול' }
                Say ('• {0} · {1} · {2}' -f $a.Id, $state, $lock)
            }
            Say 'בביצוע: Outlook ייסגר, והתוסף יכובה ויינעל כך ש-Adobe לא יחזיר אותו. Acrobat לא יוסר.'
            $status = 'OK'
        }
        else { $status = Set-AdobeOff $t $addins }
    }
    finally { Close-UserHive $hive }
    Finish $status
}

function Set-AdobeOff($t, $addins) {
    if (@($addins | Where-Object { -not $_.Off })) {
        $outlook = @(Get-UserProcs $t @('OUTLOOK'))
        if ($outlook -and @(Close-Procs $outlook)) {
            Say 'Outlook לא נסגר, ולכן לא שונה דבר. סגור את Outlook ונסה שוב.'
            return 'BLOCKED'
        }
    }
    $policy = "$($t.Hive)\$AddinPolicy"
    foreach ($a in $addins) {
        Set-RegValue "$($t.Hive)\$UserAddins\$($a.Id)" 'LoadBehavior' 0 'DWord'
        Say ('• כובה: {0}' -f $a.Id)
    }
    $unlocked = @($addins | Where-Object { -not $_.Locked })
    if ($unlocked -and -not $Elevated) {
        Say 'התוסף כובה. כדי לנעול אותו כך ש-Adobe לא יחזיר אותו, נדרש תיקון לעומק באישור מנהל.'
        return 'ELEVATE'
    }
    foreach ($a in $unlocked) { Set-RegValue $policy $a.Id '0' 'String' }
    Say 'תוסף Adobe כובה ב-Outlook וננעל, כך ש-Adobe לא יחזיר אותו. Acrobat לא הוסר.'
    'OK'
}

# ── closing programs: adobe, office ──────────────────────────

$AdobeNames = @('Acrobat', 'AcroRd32', 'AcroCEF', 'RdrCEF', 'AdobeCollabSync', 'AcroBroker', 'acrotray')
$OfficeNames = @('OUTLOOK', 'WINWORD', 'EXCEL', 'POWERPNT')

function Invoke-CloseAll($t, [string[]]$names, [bool]$apply) {
    $procs = @(Get-UserProcs $t $names)
    if (-not $procs) { Say 'אין תוכנות פתוחות.'; Finish 'NOOP' }
    if (-not $apply) {
        Say ('ייסגרו {0} תהליכים של {1}:' -f $procs.Count, $t.Short)
        foreach ($p in $procs) {
            Say (Get-ProcLine $p.ProcessName $p.Id $p)
        }
        Finish 'OK'
    }
    $left = @(Close-Procs $procs)
    foreach ($p in $procs) {
        if ($left -contains $p) { Say ('• לא נסגר: {0} ({1})' -f $p.ProcessName, $p.Id) }
        else { Say ('• נסגר: {0} ({1})' -f $p.ProcessName, $p.Id) }
    }
    if ($left) { Finish 'FAIL' }
    Finish 'OK'
}

# ── frozen programs ──────────────────────────────────────────

# AppList's critical shell processes: asked to close, never ended by force.
$Critical = @(
    'explorer', 'dwm', 'winlogon', 'csrss', 'services', 'lsass', 'smss', 'wininit',
    'fontdrvhost', 'sihost', 'ctfmon', 'taskhostw', 'searchhost', 'startmenuexperiencehost',
    'shellexperiencehost', 'applicationframehost', 'textinputhost', 'systemsettings',
    'searchapp', 'lockapp', 'runtimebroker'
)

function Invoke-Frozen($t, [bool]$apply) {
    $ids = @($Pids -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ -match '^\d+$' } | ForEach-Object { [int]$_ })
    if (-not $ids) { Say 'לא נבחרו תוכנות.'; Finish 'NOOP' }
    $mine = @(Get-UserProcs $t)
    $acted = 0
    foreach ($procId in $ids) {
        $p = $mine | Where-Object { $_.Id -eq $procId } | Select-Object -First 1
        if (-not $p) {
            if (Get-Process -Id $procId -ErrorAction SilentlyContinue) { Say ('• תהליך {0} אינו של {1}; לא נגענו בו.' -f $procId, $t.Short) }
            else { Say ('• תהליך {0} כבר סגור.' -f $procId) }
            continue
        }
        $acted++
        $nm = $p.MainWindowTitle
        if (-not $nm) { $nm = $p.ProcessName }
        if (-not $apply) {
            Say (Get-ProcLine $nm $p.ProcessName $p)
            continue
        }
        # Ask it to close and wait about three seconds, as AppList.CloseSelected does.
        try { [void]$p.CloseMainWindow() } catch { }
        for ($i = 0; $i -lt 12 -and (Test-Running $p); $i++) { Start-Sleep -Milliseconds 250 }
        if (-not (Test-Running $p)) { Say ('• נסגר: {0}' -f $nm); continue }
        if ($Critical -contains $p.ProcessName) {
            Say ('• {0} — נשלחה בקשת סגירה; לא נסגר בכוח כדי לא לפגוע בשולחן העבודה ובשורת המשימות' -f $nm)
            continue
        }
        if (-not (Get-Responding $p)) {
            try { Stop-Process -Id $p.Id -Force; Say ('• נסגר בכוח (לא הגיב): {0}' -f $nm) }
            catch { Say ('• {0} — לא הצלחתי לסגור' -f $nm) }
            continue
        }
        # Still responding: it may be asking to save, so it is not ended.
        Say ('• {0} — נשלחה בקשת סגירה (ממתין שתאשר שמירה בתוכנה עצמה)' -f $nm)
    }
    if ($acted -eq 0) { Finish 'NOOP' }
    if (-not $apply) { Say 'בביצוע: תישלח בקשת סגירה, ותוכנה שאינה מגיבה תיסגר בכוח.' }
    Finish 'OK'
}

# ── users ────────────────────────────────────────────────────

# Real user profiles: local, domain and Azure AD accounts, not the system ones.
function Get-ProfileUsers {
    foreach ($k in @(Get-ChildItem -Path $ProfileList)) {
        $s = $k.PSChildName
        if ($s -notmatch '^S-1-(5-21|12-1)-') { continue }
        $account = Get-AccountName $s
        if ($account) { New-Object PSObject -Property @{ Sid = $s; Account = $account } }
    }
}

function Invoke-ListAllUsers {
    # A user with a running logon owns an explorer.exe. Not elevated, only this user is seen.
    if ($Elevated) { $online = @(Get-Process -Name explorer -IncludeUserName -ErrorAction SilentlyContinue | ForEach-Object { $_.UserName }) }
    else { $online = @($Me) }
    foreach ($u in @(Get-ProfileUsers)) {
        $status = 'לא מחובר'
        if ($online -contains $u.Account) { $status = 'מחובר' }
        Say ('{0}|{1}|{2}' -f $u.Account, $u.Sid, $status)
    }
}

function Invoke-ListApps {
    $t = Get-Target
    if (-not $t) { return }
    foreach ($p in @(Get-UserProcs $t)) {
        if (-not $p.MainWindowTitle) { continue }
        $flag = 1; if (-not (Get-Responding $p)) { $flag = 0 }
        Say ('{0}|{1}|{2}|{3}' -f $p.Id, $flag, (Get-MB $p), $p.MainWindowTitle)
    }
}

# ── dispatch ─────────────────────────────────────────────────

try {
    switch ($Action) {
        'listallusers' { Invoke-ListAllUsers; Finish '' }
        'listusers' { foreach ($u in @(Get-ProfileUsers)) { Say $u.Account }; Finish '' }
        'listapps' { Invoke-ListApps; Finish '' }
        'bounce' {
            try { Restart-Service -Name Spooler -Force; Say 'שירות ההדפסה הופעל מחדש.' }
            catch { Say 'לא ניתן להפעיל מחדש את שירות ההדפסה.' }
            Finish ''
        }
        { $_ -eq 'preview' -or $_ -eq 'run' } {
            $apply = ($Action -eq 'run')
            $t = Get-Target
            if (-not $t) { Say ('המשתמש {0} לא נמצא במחשב.' -f $User); Finish 'FAIL' }
            switch ($Fix) {
                'chrome' { Invoke-Chrome $t $apply }
                'printer' { Invoke-Printer $t $apply }
                'adobeoutlook' { Invoke-AdobeOutlook $t $apply }
                'adobe' { Invoke-CloseAll $t $AdobeNames $apply }
                'office' { Invoke-CloseAll $t $OfficeNames $apply }
                'frozen' { Invoke-Frozen $t $apply }
            }
            Say ('תיקון לא מוכר: {0}' -f $Fix)
            Finish 'FAIL'
        }
    }
    Say ('פעולה לא מוכרת: {0}' -f $Action)
    Finish 'FAIL'
}
catch {
    Say ('שגיאה: {0}' -f $_.Exception.Message)
    Finish 'FAIL'
}
