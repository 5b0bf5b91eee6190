/*
 * Lets only one copy of the app run. OnStartup tries to take a named system mutex and records in a
 * static flag whether another process already holds it. App_Startup then, when that flag is set,
 * passes the first command-line argument (or "show gui") to the running window and shuts this
 * process down. The other handlers pass activation changes to a shared helper and track whether
 * the session is ending.
 */
using System;
using System.Windows;

namespace SyvoTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static System.Threading.Mutex _mutex = null;
        static bool duplicate_quit = false;

         protected override void OnStartup(StartupEventArgs e)
        {
             
            bool ret;

            // ret comes back false when another process already owns this named mutex.
            _mutex = new System.Threading.Mutex(true, "Apollo Cloud App", out ret);        

            if (ret == false)
            {
                duplicate_quit = true;

            }
            

            // base.OnStartup raises the Startup event, so duplicate_quit is already set when
            // Startup handlers run.
            base.OnStartup(e);

        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            Console.WriteLine("startup ");

            if (duplicate_quit == true)
            {

                IntPtr hwnd=CommonClass.Win32FindWindow.FindWindow("Apollo Cloud");

                // If no window is found, nothing is sent, but this duplicate still shuts down.
                if(hwnd!=IntPtr.Zero)
                {
                    if (e.Args.Length > 0)
                    {
                        CommonClass.MessageSender.send_message(hwnd, e.Args[0]);
                    }
                    else
                    {
                        CommonClass.MessageSender.send_message(hwnd, "show gui");
                    }
                }

                if (Application.Current.MainWindow != null)
                {
                    ((MainWindow)Application.Current.MainWindow).is_exit_confirm = true;
                }

                // Any exception thrown by Shutdown is swallowed.
                try
                {
                    Application.Current.Shutdown();
                }
                catch { }
                
            }
        }


        private void Application_Activated(object sender, EventArgs e)
        {
            Helpers.applicationHelper.instance.raiseApplicationActivated();
            // Activating the app again clears the flag that SessionEnding sets.
            IsSessionEnd = false;
        }

        private void Application_Deactivated(object sender, EventArgs e)
        {
            Helpers.applicationHelper.instance.raiseApplicationDeactivated();
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            IsSessionEnd = true;
        }


        public static bool IsFilesPageActive;

        public static bool IsSessionEnd;

        public static DateTime updateTimer = new DateTime();
    }
}
