/*
 * Checks that Localisation texts, a format pattern among them, are read from the embedded neutral
 * resources, and that a culture with no texts of its own still gets them.
 */
using System.Globalization;
using WixWPFWizardBA;
using Xunit;

public class LocalisationTests
{
    [Fact]
    public void TextsComeFromTheEmbeddedResources()
    {
        // Culture is static, so it is cleared first in case another test left one set.
        Localisation.Culture = null;
        Assert.Equal("Next >", Localisation.Wizard_NextButtonText);
        Assert.Equal("The Wizard is ready to install Demo on your computer.",
            string.Format(Localisation.ReadyToInstallPage_Desc, "Demo"));
        Assert.Equal("The Wizard found an existing previous installation of {0}. To change or remove it later, rerun the Wizard.\nClick Next to continue.",
            Localisation.UpgradePage_Desc);
    }

    [Fact]
    public void AnotherCultureFallsBackToTheNeutralTexts()
    {
        Localisation.Culture = CultureInfo.GetCultureInfo("de-DE");
        try { Assert.Equal("< Back", Localisation.Wizard_BackButtonText); }
        finally { Localisation.Culture = null; }
    }
}
