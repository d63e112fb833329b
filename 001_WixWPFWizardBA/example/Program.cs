using System;
using System.Globalization;
using WixWPFWizardBA;

// Prints a few installer texts, once with the neutral resources and once with another culture set.
void Print()
{
    Console.WriteLine(Localisation.Wizard_NextButtonText + " | " + Localisation.Wizard_BackButtonText + " | " + Localisation.Wizard_CancelButtonText);
    Console.WriteLine(string.Format(Localisation.ReadyToInstallPage_Desc, "Demo Product"));
}

Print();
Localisation.Culture = CultureInfo.GetCultureInfo("de-DE");
Console.WriteLine("-- de-DE --");
Print();

var configuration = new PackageCombinationConfiguration(new WixBootstrapper());
Console.WriteLine("PackageCombinationConfiguration created: " + configuration.GetType().Name);
