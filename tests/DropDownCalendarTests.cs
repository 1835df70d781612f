/*
 * Renders a DropDownCalendar to HTML and checks the text in its three date boxes, its button, its
 * hidden popup and the CSS class that each style puts on its elements. It then reads the designer
 * attributes through TypeDescriptor and checks the names of WatermarkType.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using Controls;
using Xunit;

public class DropDownCalendarTests
{
    [Fact]
    public void RendersBoxesButtonAndPopupWithItsStyles()
    {
        DropDownCalendar calendar = new DropDownCalendar { ID = "cal", Value = new DateTime(2024, 3, 5), CssClass = "own" };
        calendar.TitleStyle.CssClass = "title";
        calendar.NextPrevStyle.CssClass = "nextprev";
        calendar.DayHeaderStyle.CssClass = "header";
        calendar.DayStyle.CssClass = "day";
        calendar.WeekendDayStyle.CssClass = "weekend";
        calendar.DateStyle.CssClass = "date";
        calendar.ButtonStyle.CssClass = "button";
        StringWriter html = new StringWriter();
        calendar.RenderControl(new HtmlTextWriter(html));
        string page = html.ToString();

        // Value 2024-03-05 shows as "2024", "03" and "05": month and day are padded to two digits.
        // Each box's id and name are the control ID plus a suffix.
        Assert.Contains("id=\"cal_yeartext\" name=\"cal_yeartext\" type=\"text\" value=\"2024\"", page);
        Assert.Contains("id=\"cal_monthtext\" name=\"cal_monthtext\" type=\"text\" value=\"03\"", page);
        Assert.Contains("id=\"cal_daytext\" name=\"cal_daytext\" type=\"text\" value=\"05\"", page);
        Assert.Matches("<input class=\"button\" id=\"cal_button\" type=\"button\" onclick=\"showCalendar", page);
        // The popup starts hidden in two ways at once, display:none and visibility:hidden.
        Assert.Matches("<div class=\"date\" id=\"cal_date\" style=\"[^\"]*display:none;visibility:hidden;", page);
        // The control's own CssClass and TitleStyle each appear exactly once. NextPrevStyle
        // appears twice, and a header cell appears seven times, one for each day column.
        foreach (string style in new[] { "own", "title" }) Assert.Single(Regex.Matches(page, "class=\"" + style + "\""));
        Assert.Equal(2, Regex.Matches(page, "class=\"nextprev\"").Count);
        Assert.Equal(7, Regex.Matches(page, "<th class=\"header\" scope=\"col\"").Count);
        // Turns each day cell into its index followed by its class, for example "0weekend" or
        // "8day", so the whole grid can be compared in one assertion.
        string[] cells = Regex.Matches(page, "<td class=\"(\\w+)\"[^>]* id=\"cal_day(\\d+)\"").Cast<Match>()
            .Select(m => m.Groups[2].Value + m.Groups[1].Value).ToArray();
        // The grid has 42 cells, six rows of seven. Only the first and last columns take
        // WeekendDayStyle: cells 6 and 7 are weekend cells, cells 5 and 8 plain days.
        Assert.Equal(Enumerable.Range(0, 42).Select(i => i + (i % 7 == 0 || i % 7 == 6 ? "weekend" : "day")), cells);
    }

    [Fact]
    public void AppearsInTheToolboxAndShipsWatermarkType()
    {
        ToolboxDataAttribute data = (ToolboxDataAttribute)TypeDescriptor.GetAttributes(typeof(DropDownCalendar))[typeof(ToolboxDataAttribute)];
        Assert.Equal("<{0}:DropDownCalendar runat=server></{0}:DropDownCalendar>", data.Data);
        ToolboxBitmapAttribute bitmap = (ToolboxBitmapAttribute)TypeDescriptor.GetAttributes(typeof(DropDownCalendar))[typeof(ToolboxBitmapAttribute)];
        // The toolbox bitmap must load from the control's type and measure 16 by 16.
        Assert.Equal(new Size(16, 16), bitmap.GetImage(typeof(DropDownCalendar)).Size);
        Assert.Equal(new[] { "None", "Image", "Text" }, Enum.GetNames(typeof(WatermarkType)));
    }
}
