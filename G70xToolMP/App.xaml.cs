using ISerialMP;

namespace G70xToolMP
{
    public partial class App : Application
    {
        public App()
        {
            // SynchronizationContext.Current is read here because the constructor runs on the UI
            // thread.
            InitializeComponent();
            // The transports post their events to the UI thread
            ISerial.UIContext = SynchronizationContext.Current!;
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new MainPage());
        }
    }
}
