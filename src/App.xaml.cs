/*
 * Creates a MyBroker and blocks on its StartServer task while the application is constructed,
 * printing any startup failure to the console. The finalizer calls StopServer, and UI-thread
 * exceptions are printed and then marked handled.
 */
using ServerSample.MQTT;
using System;
using System.Windows;
using System.Windows.Threading;

namespace ServerSample
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        MyBroker broker;

        public App()
        {
            try
            {
                broker = new MyBroker();
                // Wait blocks until the task ends, and a faulted task throws an AggregateException
                // into the catch.
                broker.StartServer().Wait();
            }

            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        ~App()
        {
            // The null check covers a failed MyBroker constructor, which leaves broker null.
            broker?.StopServer();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Console.WriteLine(string.Format("An unhandled exception occurred: {0}", e.Exception.Message));
            // Marking the exception handled keeps the application running.
            e.Handled = true;
        }
    }

}
