/*
 * Each page is drawn onto a bitmap, and the test checks that the painter registers exactly the
 * button ids for that page: always min and close, plus the ids listed per page.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace PerekupSetup.Tests
{
    public class PainterTests
    {
        [Theory]
        [InlineData("Welcome", "change desktop go")]
        [InlineData("Installing", "")]
        [InlineData("Done", "")]
        [InlineData("Error", "retry")]
        [InlineData("UninstallAsk", "deldata uninstall")]
        [InlineData("Uninstalling", "")]
        [InlineData("UninstallDone", "close2")]
        public void EachPageOffersTheButtonsThatPressHandles(string page, string ids)
        {
            var painter = new Painter();
            // Every field is filled so that any page has an error, step, progress and slide to
            // draw.
            var s = new UiState { Page = (Page)Enum.Parse(typeof(Page), page), Error = "ошибка", Step = 2, Progress = 0.5, NextSlide = 1, Fade = 0.5f };
            using (var bmp = new Bitmap(880, 520))
            using (var g = Graphics.FromImage(bmp))
                painter.Draw(g, s, 1.0);

            var expected = ("min close " + ids).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Sorting both sides makes the check independent of draw order, while duplicate ids
            // still cause a failure.
            Assert.Equal(expected.OrderBy(x => x), painter.Buttons.Select(b => b.Id).OrderBy(x => x));
        }
    }
}
