/*
 * Opens the keypad on the UI thread of a blank app, drives it with the session's text commands and
 * checks what its Open task yields.
 */
using G70xToolMP.AppCore;

namespace G70xToolMP.Tests;

[Collection("App")]
public class KeypadTests
{
    [Fact]
    public async Task Keypad_GivesTheHexKeyTyped_OrMinusOneWhenCancelled()
    {
        using var app = AppSession.Start<BlankApp>();

        var open = await app.OnUi(() => new Keypad(AppX.Page).Open());
        app.Enter("show");
        // Z is not a hex digit and is dropped, so 1a gives 0x1A.
        app.Enter($"set {app.Line("Entry")} 1aZ");
        app.WaitFor("Entry: \"1a\"");
        app.Enter($"tap {app.Line("OK")}");
        Assert.Equal(0x1A, await open.WaitAsync(TimeSpan.FromSeconds(5)));

        open = await app.OnUi(() => new Keypad(AppX.Page).Open());
        app.Enter("show");
        app.Enter($"set {app.Line("Entry")} 12");
        app.Enter($"tap {app.Line("Cancel")}");
        Assert.Equal(-1, await open.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
