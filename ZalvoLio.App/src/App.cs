/*
 * Hosts the WinUI application: on launch it records the UI thread's dispatcher queue, then creates
 * and activates one main window, which ShowExistingWindow can later bring forward.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace ZalvoLio.App
{
    public partial class App : Application
    {
        private MainWindow _window;

        public DispatcherQueue MainDispatcherQueue { get; private set; }

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            MainDispatcherQueue = DispatcherQueue.GetForCurrentThread();
            _window = new MainWindow();
            _window.Activate();
        }

        public void ShowExistingWindow()
        {
            // Does nothing if called before OnLaunched, since _window is still null then.
            _window?.BringToFront();
        }
    }
}
