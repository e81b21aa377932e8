using System.Globalization;
using System.Threading;
using GarneNia;
using Xunit;

// Job 12: the interface language from --lang, an unknown code, and the system language.
public class LocalizerTests
{
    [Fact]
    public void LangSwitchUnknownCodeAndSystemLanguage()
    {
        Localizer.Init(new[] { "--shot", "x.png", "--lang", " KO " });
        Assert.Equal("차단됨", Localizer.Translate("已屏蔽"));
        Assert.Equal("Malgun Gothic", Localizer.FontName);
        Localizer.Init(new[] { "--lang", "fr" });
        Assert.Equal(0, Localizer.Lang);
        Assert.Equal("已屏蔽", Localizer.Translate("已屏蔽"));
        var ui = Thread.CurrentThread.CurrentUICulture;
        try
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
            Localizer.Init(new string[0]);
            Assert.Equal(2, Localizer.Lang);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            Localizer.Init(new[] { "--lang" });
            Assert.Equal("Blocked (3)", Localizer.TranslateFormat("已屏蔽 ({0})", 3));
        }
        finally { Thread.CurrentThread.CurrentUICulture = ui; }
    }
}
