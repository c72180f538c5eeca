/*
 * Main window view model with no state or behaviour of its own.
 */
using GalaSoft.MvvmLight;

namespace DeploymentTool.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {
        }
    }
}
