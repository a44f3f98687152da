using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;

namespace G70xToolMP.AppCore;

/// <summary>
/// The save key's popup: the key is typed in hex (only hex digits are taken), then OK or Cancel.
/// </summary>
public partial class Keypad : Popup
{
    private readonly Page page;
    private int key = -1;

    public Keypad(Page page)
    {
        InitializeComponent();
        this.page = page;
        okButton.Clicked += OkButton_Clicked;
        cancelButton.Clicked += CancelButton_Clicked;
    }

    /// <summary>Shows the keypad; the key typed, or -1 when cancelled.</summary>
    public async Task<int> Open()
    {
        // Completes once a button handler has set key and closed the popup.
        await page.ShowPopupAsync(this);
        return key;
    }

    private void OkButton_Clicked(object? sender, EventArgs e)
    {
        // Empty text gives -1, and anything else is parsed as hex: "1F" gives 31. Non-hex text
        // throws. "FFFFFFFF" parses to -1, the same value as a cancel.
        key = keyEntry.Text.Length > 0 ? Convert.ToInt32(keyEntry.Text, 16) : -1;
        page.ClosePopupAsync(this);
    }

    private void CancelButton_Clicked(object? sender, EventArgs e)
    {
        key = -1;
        page.ClosePopupAsync(this);
    }
}
