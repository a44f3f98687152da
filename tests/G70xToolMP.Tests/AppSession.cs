using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace G70xToolMP.Tests;

/// <summary>The tests that run the app on the text-screen host: one at a time, as there is one Application.Current.</summary>
[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection { }

/// <summary>An app that shows a blank page.</summary>
public class BlankApp : Application
{
    protected override Window CreateWindow(IActivationState? activationState) => new(new ContentPage());
}

/// <summary>
/// The app on the text-screen host for one test: Enter types an input line (a command, or the answer to a file prompt)
/// and returns once the UI thread has done it; OnUi runs code on the UI thread; WaitFor waits for text in the output;
/// Line gives the number of a control on the last screen.
/// </summary>
public sealed class AppSession : IDisposable
{
    /// <summary>
    /// Everything the host writes collects here for the whole session and is never cleared, so Text
    /// also holds the screens and alerts of earlier steps.
    /// </summary>
    readonly Output output = new();

    public TextScreenHost Host { get; }

    /// <summary>
    /// Input comes only through Enter; the host's own reader is empty.
    /// </summary>
    AppSession() => Host = new TextScreenHost(TextReader.Null, output);

    public static AppSession Start<TApp>() where TApp : Application
    {
        var session = new AppSession();
        session.Host.Start(MauiApp.CreateBuilder().UseMauiApp<TApp>().Build());
        return session;
    }

    public string Text => output.ToString();

    public void Enter(string line) => Host.Enter(line);

    public Task<T> OnUi<T>(Func<T> func) => Host.InvokeAsync(func);

    public void WaitFor(string text, int milliseconds = 5000) => output.WaitFor(text, milliseconds);

    /// <summary>The number of the last screen's first control line that contains the text.</summary>
    public int Line(string text)
    {
        var lines = Text.Split('\n');
        // Searches from the last page header, skipping popup headers, so controls of a popup drawn
        // over the page still count. With no header at all, the index is -1 and Skip(-1) keeps
        // every line.
        var line = lines.Skip(Array.FindLastIndex(lines, l => l.StartsWith("== ") && !l.StartsWith("== popup")))
            .First(l => l.Length > 0 && char.IsDigit(l[0]) && l.Contains(text));
        // A control line starts with its number and a dot, so "12. Button: Connect" gives 12.
        // First throws when no control line holds the text.
        return int.Parse(line[..line.IndexOf('.')]);
    }

    public void Dispose() => Host.Stop();

    sealed class Output : TextWriter
    {
        readonly StringBuilder text = new();

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// Routed through Write(string) so that every write, even of one char, wakes the waiters.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());

        public override void Write(string? value)
        {
            lock (text)
            {
                text.Append(value);
                Monitor.PulseAll(text);
            }
        }

        public override string ToString()
        {
            lock (text) return text.ToString();
        }

        public void WaitFor(string expected, int milliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (text)
            {
                // The whole text is checked again after each wake. Monitor.Wait gives up the lock
                // while it waits, so writers can append meanwhile.
                while (!text.ToString().Contains(expected))
                {
                    var left = deadline - DateTime.UtcNow;
                    // Monitor.Wait returns false when the time left runs out, which ends the wait
                    // with the output so far.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(text, left)) throw new TimeoutException($"no \"{expected}\" in:\n{text}");
                }
            }
        }
    }
}
