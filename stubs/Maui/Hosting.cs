// Stand-in for .NET MAUI's app start (Microsoft.Maui.Hosting: MauiApp and its builder) and, as the screen, a text host
// (TextScreenHost, a stand-in-only class): a UI thread with its SynchronizationContext shows the app's window as text.
using System.Collections.Concurrent;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui
{
    public interface IActivationState { }
}

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        internal Type? AppType;

        public static MauiAppBuilder CreateBuilder() => new();
    }

    public sealed class MauiAppBuilder
    {
        readonly MauiApp app = new();

        public MauiAppBuilder UseMauiApp<TApp>() where TApp : Application
        {
            app.AppType = typeof(TApp);
            return this;
        }

        public MauiApp Build() => app;
    }

    /// <summary>
    /// Shows the app's window as text: after each command it prints the shown page and its open popup, one numbered line
    /// per visible control, and reads commands (tap N, set N VALUE, show, quit). It is the one reader of its input: while
    /// a file prompt waits, the next line answers it.
    /// </summary>
    public sealed class TextScreenHost(TextReader input, TextWriter output)
    {
        const string Usage = "commands: tap N | set N VALUE | show | quit";

        internal static TextScreenHost? Current;
        readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = [];
        readonly List<VisualElement> screen = [];
        int firstActive;    // an open popup takes the input: its lines only
        TaskCompletionSource<string?>? prompt;
        Thread? thread;
        bool stopped;

        public TextWriter Output { get; } = output;

        internal static TextWriter Out => Current?.Output ?? Console.Out;

        /// <summary>Starts the UI thread, creates the app on it and shows its window's page.</summary>
        public void Start(MauiApp app)
        {
            Current = this;
            thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
            InvokeAsync(() =>
            {
                var application = (Application)Activator.CreateInstance(app.AppType!)!;
                var window = application.Create();
                application.windows.Add(window);
                window.Page?.Load();
                Show();
            }).Wait();
        }

        /// <summary>Start, then the input's lines until quit or its end.</summary>
        public void Run(MauiApp app)
        {
            Start(app);
            string? line;
            while ((line = input.ReadLine()) != null && Enter(line)) { }
            Stop();
        }

        /// <summary>Takes one line of input as Run does and returns once it is done on the UI thread; false for quit.</summary>
        public bool Enter(string line)
        {
            if (line.Trim() == "quit") return false;
            InvokeAsync(() => Command(line)).Wait();
            return true;
        }

        /// <summary>Answers a waiting prompt as the end of input would, and ends the UI thread.</summary>
        public void Stop()
        {
            InvokeAsync(() =>
            {
                prompt?.TrySetResult(null);
                stopped = true;
            }).Wait();
            thread?.Join();
            if (Current == this) Current = null;
        }

        public Task InvokeAsync(Action action) => InvokeAsync(() =>
        {
            action();
            return true;
        });

        public Task InvokeAsync(Func<Task> action) => InvokeAsync<Task>(action).Unwrap();

        public Task<T> InvokeAsync<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add((_ =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            }, null));
            return done.Task;
        }

        /// <summary>Prints the prompt; the host's next input line answers it (null: empty line or end of input).</summary>
        internal static Task<string?> Prompt(string title)
        {
            Out.WriteLine($"Prompt: {title} (a file path; an empty line cancels)");
            if (Current is not { } host) return Task.FromResult(Console.In.ReadLine());
            host.prompt = new TaskCompletionSource<string?>();
            return host.prompt.Task;
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(queue));
            while (!stopped)
            {
                var (callback, state) = queue.Take();
                try { callback(state); }
                catch (Exception e) { Output.WriteLine("error: " + e.Message); }
            }
        }

        void Command(string line)
        {
            if (prompt is { } answer)
            {
                prompt = null;
                answer.SetResult(line.Trim() is { Length: > 0 } path ? path : null);
            }
            else
            {
                var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                int n = words.Length > 1 && int.TryParse(words[1], out int number) ? number : 0;
                var control = n > 0 && n <= screen.Count ? screen[n - 1] : null;
                bool accepts = control is { InputTransparent: false, IsEnabled: true } && n > firstActive;
                try
                {
                    switch (words.FirstOrDefault())
                    {
                        case "show":
                            break;
                        case "tap" when control != null:
                            if (accepts) control.Tap();
                            break;
                        case "set" when control != null && words.Length == 3:
                            if (accepts) control.Set(words[2]);
                            break;
                        default:
                            throw new FormatException();
                    }
                }
                catch (FormatException)
                {
                    Output.WriteLine(Usage);
                }
            }
            Show();
        }

        void Show()
        {
            screen.Clear();
            firstActive = 0;
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            Output.WriteLine($"== {page?.GetType().Name} ==");
            if (page != null) List(page);
            if (page?.Popup is { } popup)
            {
                firstActive = screen.Count;
                Output.WriteLine($"== popup {popup.GetType().Name} ==");
                List(popup);
            }
        }

        void List(VisualElement element)
        {
            if (!element.IsVisible) return;
            if (element.ScreenText is { } text)
            {
                screen.Add(element);
                Output.WriteLine($"{screen.Count}. {text}");
            }
            foreach (var kid in element.Kids) List(kid);
        }

        sealed class UiContext(BlockingCollection<(SendOrPostCallback, object?)> queue) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));
        }
    }
}
