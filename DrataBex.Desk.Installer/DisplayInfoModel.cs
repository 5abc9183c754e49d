namespace DrataBex.Desk.Installer;

/// <summary>
/// One monitor in the station display's monitor list; Index is its place in Screen.AllScreens.
/// </summary>
internal sealed class DisplayInfoModel
{
    public int Index { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public string Resolution { get; set; } = string.Empty;
    public bool Primary { get; set; }
    public string Bounds { get; set; } = string.Empty;

    public override string ToString() =>
        $"Monitor {Index + 1}: {DeviceName} · {Resolution}{(Primary ? " · primary" : string.Empty)} · at {Bounds}";
}
