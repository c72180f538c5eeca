/*
 * Base for dialog view models that records whether a dialog ended through OK or Cancel. Each
 * command receives the RadWindow as its parameter, sets OkButtonClicked, then closes the window if
 * one was passed. Subclasses may override the handlers and their guards. An Ok override that skips
 * the base call leaves both the flag and the window unchanged.
 */
using Telerik.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace DeploymentTool.ViewModel
{
    public abstract class OkCancelDialogViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public bool OkButtonClicked
        {
            get;
            private set;
        }

        public RelayCommand<RadWindow> OkCommand 
        {
            get;
            private set;
        }
        public RelayCommand<RadWindow> CancelCommand
        {
            get;
            private set;
        }
        protected OkCancelDialogViewModel()
        {
            OkCommand = new RelayCommand<RadWindow>(w => Ok(w), w => CanOk(w));
            CancelCommand = new RelayCommand<RadWindow>(w => Cancel(w), w => CanCancel(w));
            OkButtonClicked = false;
        }
        /// <summary>
        /// Clears the flag so a reused instance does not report an earlier OK.
        /// </summary>
        public void Init()
        {
            OkButtonClicked = false;
        }
        protected virtual void Ok(RadWindow w)
        {
            OkButtonClicked = true;
            CloseDialog(w);
        }
        protected virtual void Cancel(RadWindow w)
        {
            OkButtonClicked = false;
            CloseDialog(w);
        }
        private void CloseDialog(RadWindow w)
        {
            w?.Close();
        }

        protected virtual bool CanOk(RadWindow w)
        {
            return true;
        }

        protected virtual bool CanCancel(RadWindow w)
        {
            return true;
        }
    }
}
