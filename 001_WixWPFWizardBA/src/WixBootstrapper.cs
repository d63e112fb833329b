using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(WixWPFWizardBA.WixBootstrapper))]

namespace WixWPFWizardBA
{
    /// <summary>
    /// The Burn bootstrapper application of this assembly. Burn loads it through the assembly's
    /// BootstrapperApplication attribute and calls Run once the engine is ready.
    /// </summary>
    public class WixBootstrapper : BootstrapperApplication
    {
        protected override void Run()
        {
        }
    }
}
