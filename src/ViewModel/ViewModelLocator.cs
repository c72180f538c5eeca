using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using DeploymentTool.ViewModel.AddDevices;

namespace DeploymentTool.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // Must run before any getter below, since they all resolve through
            // ServiceLocator.Current.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            // SimpleIoc registrations are singletons by default, so every binding to a property
            // below shares one instance per type.
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<DiscoveryViewModel>();
            SimpleIoc.Default.Register<DeviceProvisioningViewModel>();
            SimpleIoc.Default.Register<AboutViewModel>();
            SimpleIoc.Default.Register<PreferencesViewModel>();
        }

        public MainViewModel Main => ServiceLocator.Current.GetInstance<MainViewModel>();
        public AboutViewModel AboutViewModel => ServiceLocator.Current.GetInstance<AboutViewModel>();
        public PreferencesViewModel PreferencesViewModel => ServiceLocator.Current.GetInstance<PreferencesViewModel>();
        public DiscoveryViewModel DiscoveryViewModel => ServiceLocator.Current.GetInstance<DiscoveryViewModel>();
        /// <summary>
        /// Static copy for code that has no locator instance; it returns the same
        /// DiscoveryViewModel as the instance property.
        /// </summary>
        public static DiscoveryViewModel DiscoveryViewModelStatic => ServiceLocator.Current.GetInstance<DiscoveryViewModel>();

        public DeviceProvisioningViewModel DeviceProvisioningViewModel => ServiceLocator.Current.GetInstance<DeviceProvisioningViewModel>();

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
