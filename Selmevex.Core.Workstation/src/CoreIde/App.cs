using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;

namespace CoreIde
{

    /// <summary>
    /// App
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }

        /// <summary>
        /// The program.
        /// </summary>
        [STAThread]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode]
        public static void Main()
        {
            SplashScreen splashScreen = new SplashScreen("splash_workstation.png");
            splashScreen.Show(true);
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
