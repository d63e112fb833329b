/*
 * Keeps the bootstrapper application passed in at construction and provides a standard
 * property-change notification so data bindings can watch this configuration object.
 */
using System.ComponentModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace WixWPFWizardBA
{
    public class PackageCombinationConfiguration : INotifyPropertyChanged
    {
        private readonly BootstrapperApplication _bootstrapper;

        public PackageCombinationConfiguration(WixBootstrapper bootstrapper)
        {
            _bootstrapper = bootstrapper;           
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional invoke does nothing when no handler is subscribed, so raising a
            // change never throws for lack of listeners.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
