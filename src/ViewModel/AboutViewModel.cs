/*
 * Backs the About window: it exposes the executing assembly's version, a localized label built
 * from that version, and a command that starts a process for a given URI.
 */
using DeploymentTool.Localization;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Diagnostics;
using System.Reflection;

namespace DeploymentTool.ViewModel
{
    public class AboutViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public RelayCommand<string> NavigateCommand { get; private set; }

        public Version AssemblyVersion { get; }

        public string AssemblyDescription => $"{Strings.Version_} {AssemblyVersion}";

        public AboutViewModel()
        {
            AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            NavigateCommand = new RelayCommand<string>(Navigate);
        }

        /// <summary>
        /// The URI string that arrives as the command parameter goes to Process.Start without any
        /// check.
        /// </summary>
        private void Navigate(string uri)
        {
            ProcessStartInfo ps = new ProcessStartInfo(uri);
            Process.Start(ps);
        }
    }
}
