namespace App.Core.Update;

/// <summary>
/// Applied: the installer was started and the app should close; Stale: the downloaded file no
/// longer matches; Failed: nothing was ready or the installer could not start.
/// </summary>
public enum ApplyUpdateOutcome { Applied, Stale, Failed }
