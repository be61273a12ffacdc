# Disk reset template: PowerShellCore.BuildScript fills in the disk index and the file system.
# Every lettered partition of the disk is formatted with that file system; the partition layout stays.
$SELECTED_DISK_INDEX = {{DISK_INDEX}}
$SELECTED_FILE_SYSTEM = "[[FILESYSTEM]]"
$env:SELECTED_DISK_INDEX = $SELECTED_DISK_INDEX

Get-Partition -DiskNumber $SELECTED_DISK_INDEX | Where-Object { "$($_.DriveLetter)" -match '^[A-Z]$' } | ForEach-Object {
    $letter = "$($_.DriveLetter)"
    # One background job per partition; the runner waits for the jobs named *_ResetJob and collects their errors.
    Start-Job -Name "$($letter)_ResetJob" -ArgumentList $letter, $SELECTED_FILE_SYSTEM -ScriptBlock {
        param($letter, $fileSystem)
        Format-Volume -DriveLetter $letter -FileSystem $fileSystem -Force -Confirm:$false
    } | Out-Null
}
