/*
 * Installs two last-resort error handlers when the application object is built. Any unhandled
 * exception shows an error box, and exceptions on the UI dispatcher are also marked handled so
 * that the app keeps running.
 */
using System;
using System.Windows;

namespace TorroTo.Launcher;

public partial class App : Application
{
    public App()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            MessageBox.Show(
                "Критическая ошибка лаунчера: " + e.ExceptionObject,
                "Emberfall Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        };

        DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(
                "Ошибка лаунчера: " + e.Exception.Message,
                "Emberfall Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
            // Marking the exception handled stops the dispatcher from rethrowing it, so the window
            // stays open after the message.
            e.Handled = true;
        };
    }
}
