using System.Globalization;
using System.Threading;
using LorleVan.Shared.Localization;
using Xunit;

namespace LorleVan.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void StringTableIsFoundAndFormatted()
        {
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal("Cancel", LocalizationHelper.GetString("Button_Cancel"));
            Assert.Equal("3 Clashes - Duct vs beam", LocalizationHelper.GetFormattedString("TitleReview_GroupPrefix_Many", 3, "Duct vs beam"));
            Assert.Equal("Deutsch", LocalizationHelper.GetLanguageDisplayName("DE"));
            Assert.Equal("No_Such_Key", LocalizationHelper.GetString("No_Such_Key"));
        }
    }
}
