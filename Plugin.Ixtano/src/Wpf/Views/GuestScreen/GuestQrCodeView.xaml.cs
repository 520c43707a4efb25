/*
 * Shows a QR code maximized on the guest monitor. ShowGuestPaymentView runs the window on its own
 * STA thread with its own dispatcher loop. It blocks the caller only until that thread has either
 * shown the window or given up.
 */
using System;
using System.Threading;
using System.Windows;
using Awesome.Iiko.ViewSession.Helpers;
using Plugin.Ixtano.App.Helpers;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models.GuestScreen;
using Plugin.Ixtano.App.Wpf.ViewModels.GuestScreen;
using Serilog;

namespace Plugin.Ixtano.App.Wpf.Views.GuestScreen
{
    public partial class GuestQrCodeView
    {
        public new GuestQrCodeViewModel DataContext => base.DataContext as GuestQrCodeViewModel;

        /// <summary>
        /// If DataContext is not a GuestQrCodeViewModel, the cast yields null and this throws.
        /// </summary>
        public GuestQrCodeModel Model => DataContext.Model;

        public GuestQrCodeView()
        {
            InitializeComponent();

            Loaded += (sender, e) =>
            {
                WindowState = WindowState.Normal;
                WindowHelper.MaximizeOnScreen(this, ScreenHelper.GetScreenWithNumber(1)); // - Значимое число
            };
        }

        public static Window Generator()
        {
            var view = new GuestQrCodeView();
            var model = new GuestQrCodeModel();
            var viewModel = new GuestQrCodeViewModel();

            return MvvmFactory.CreateWindow<GuestQrCodeView>(model, viewModel, view);
        }

        public static GuestQrCodeView ShowGuestPaymentView()
        {
            // Stays null when there is no secondary screen or creating the window fails, and in
            // that case the caller receives null.
            GuestQrCodeView window = null;
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    if (ScreenHelper.GetScreen(item => item.Primary == false) != null)
                    {
                        window = Generator() as GuestQrCodeView;
                        // Shutting down the dispatcher when the window closes ends the
                        // Dispatcher.Run loop below, which lets the thread finish.
                        window.Closed += (sender, e) => window.Dispatcher.InvokeShutdown();
                        window.Show();
                    }
                    else
                    {
                        Log.Information("There is no guest screen, a second monitor is required to display the QR-code");
                    }
                }
                catch (Exception ex)
                {
                    Log.Information("Гостевое окно не удалось вывести: {ErrorMEssage}", ex.Message);
                }

                // This is signalled after the try/catch, so the waiting caller is released on
                // every path, including exceptions.
                shown.Set();
                // The window lives on this thread: its dispatcher runs here until the window closes.
                if (window?.IsVisible == true)
                    System.Windows.Threading.Dispatcher.Run();
            });
            // WPF windows need an STA thread. Marking the thread as background means it will not
            // keep the process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            shown.Wait();
            // The returned window belongs to the new thread, so callers must reach it through its
            // Dispatcher.
            return window;
        }
    }
}
