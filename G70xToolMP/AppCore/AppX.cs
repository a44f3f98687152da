namespace G70xToolMP.AppCore;

/// <summary>
/// What the app's views share: the shown window's page, whether a file dialog is open, the border stroke by default.
/// </summary>
public static class AppX
{
    /// <summary>
    /// Windows[0] throws when there is no window, so this is only usable once the first window
    /// exists.
    /// </summary>
    public static Page Page => Application.Current!.Windows[0].Page!;

    public static bool DialogIsOpen { get; set; }

    public static Brush DefaultBorderStroke => Brush.Gray;
}
