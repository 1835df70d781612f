/*
 * Starts the example site once for all PageTests through an xUnit class fixture. It checks the
 * calendar three ways: by posting its boxes back, by loading a page with two calendars, and by
 * running its client script in headless Chromium against the served page.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The example page served as its README says (example/start: fastcgi-mono-server4 behind nginx), beside
// a page with two calendars.
public class ExampleSite : IDisposable
{
    /// <summary>
    /// The port here must match the PORT that the constructor gives the start script.
    /// </summary>
    public const string Url = "http://127.0.0.1:18080/";
    private readonly Process server;

    public ExampleSite()
    {
        string example = Path.Combine(Repo.Root, "001_ELVATEC4stationApp", "example");
        string app = Repo.TempDir();
        File.Copy(Path.Combine(example, "Default.aspx"), Path.Combine(app, "Default.aspx"));
        // Two.aspx puts two calendars in one form, registered from the Controls assembly under the
        // prefix cc.
        File.WriteAllText(Path.Combine(app, "Two.aspx"), "<%@ Page Language=\"C#\" %>\n<%@ Register TagPrefix=\"cc\" Namespace=\"Controls\" Assembly=\"Controls\" %>\n"
            + "<form runat=\"server\"><cc:DropDownCalendar ID=\"first\" runat=\"server\" /><cc:DropDownCalendar ID=\"second\" runat=\"server\" /></form>");
        ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(example, "start") + "\" " + app) { UseShellExecute = false };
        start.EnvironmentVariables["PORT"] = "18080";
        server = Process.Start(start);
        // Waits up to about 120 seconds until Default.aspx answers. Get gives null while the
        // server still refuses or fails.
        for (int i = 0; i < 120 && Get("Default.aspx") == null; i++) Thread.Sleep(1000);
    }

    public static string Get(string page)
    {
        try { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + page); }
        catch (WebException) { return null; }
    }

    public void Dispose()
    {
        // Sends kill to the bash process that ran the start script, found by its process ID.
        Process.Start("kill", server.Id.ToString()).WaitForExit();
    }
}

public class PageTests : IClassFixture<ExampleSite>
{
    private static string Post(string year, string month, string day)
    {
        // Fetches a fresh __VIEWSTATE for every post, so each postback carries the state from a
        // page the server served.
        string viewState = Regex.Match(ExampleSite.Get("Default.aspx"), "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
        NameValueCollection form = new NameValueCollection { { "__VIEWSTATE", viewState },
            { "calendar_yeartext", year }, { "calendar_monthtext", month }, { "calendar_daytext", day } };
        byte[] page = new WebClient().UploadValues(ExampleSite.Url + "Default.aspx", form);
        // Returns the text of the span with id "value", or an empty string when the page has no
        // such span.
        return Regex.Match(Encoding.UTF8.GetString(page), "<span id=\"value\">([^<]*)</span>").Groups[1].Value;
    }

    [Fact]
    public void PostbackReadsTheBoxesIntoValue()
    {
        // 2024-02-29 is a real leap day and is kept. 2023-02-30 is not a date, so Value falls back
        // to today.
        Assert.Equal("2024-02-29", Post("2024", "02", "29"));
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Post("2023", "02", "30"));
    }

    [Fact]
    public void TwoCalendarsRegisterTheScriptOnce()
    {
        string page = ExampleSite.Get("Two.aspx");
        Assert.Contains("id=\"first_yeartext\"", page);
        Assert.Contains("id=\"second_yeartext\"", page);
        // Two calendars on one page must emit showCalendar only once.
        Assert.Single(Regex.Matches(page, "function showCalendar"));
    }

    // Runs the script on the served page in headless Chromium and gives what it returns.
    private static string InBrowser(string script)
    {
        string file = Path.Combine(Repo.TempDir(), "page.html");
        // Appends a script before </body> that writes the result into a pre element. --dump-dom
        // then prints the final DOM on stdout. A result containing "<" would be cut short by the
        // regex.
        File.WriteAllText(file, ExampleSite.Get("Default.aspx").Replace("</body>",
            "<pre id=\"out\"></pre><script>document.getElementById('out').textContent = (function(){" + script + "})();</script></body>"));
        ProcessStartInfo start = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-background-networking"
            + " --disable-component-update --disable-sync --no-first-run --user-data-dir=" + Repo.TempDir() + " --dump-dom file://" + file)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        Process chromium = Process.Start(start);
        // Stderr is read asynchronously and dropped, which keeps Chromium from blocking on a full
        // pipe while stdout is read to the end.
        chromium.ErrorDataReceived += (s, e) => { };
        chromium.BeginErrorReadLine();
        string dom = chromium.StandardOutput.ReadToEnd();
        chromium.WaitForExit();
        return Regex.Match(dom, "<pre id=\"out\">([^<]*)</pre>").Groups[1].Value;
    }

    /// <summary>
    /// cell(i) gives the day number of grid cell i and appends "grey" when the cell's HTML contains
    /// 808080. In the expected results, these are the days outside the month shown.
    /// </summary>
    private const string Boxes = "function set(y, m, d) { box('year').value = y; box('month').value = m; box('day').value = d; }"
        + "function box(name) { return document.getElementById('calendar_' + name + 'text'); }"
        + "function show() { return [box('year').value, box('month').value, box('day').value].join('-'); }"
        + "function text(id) { return document.getElementById('calendar_' + id).innerText; }"
        + "function cell(i) { var td = document.getElementById('calendar_day' + i); return td.innerText + (td.innerHTML.indexOf('808080') > 0 ? 'grey' : ''); }";

    [Fact]
    public void PopupShowsTheTypedMonthChangesMonthAndPicksADay()
    {
        string result = InBrowser(Boxes + "var popup = document.getElementById('calendar_date'), out = [];"
            + "set('2024', '02', '10'); showCalendar('calendar'); out.push(popup.style.visibility, text('year') + '/' + text('month'),"
            + "  cell(0), cell(3), cell(4), cell(32), cell(33));"
            + "changemonth('calendar', -1); changemonth('calendar', -1); out.push(text('year') + '/' + text('month'));"
            + "changemonth('calendar', 1); out.push(text('year') + '/' + text('month'), cell(0), cell(1));"
            + "setvalue('calendar', 36); out.push(show(), popup.style.display);"
            + "showCalendar('calendar'); setvalue('calendar', 0); out.push(show());"
            + "return out.join(' ');");
        // February 2024 begins on a Thursday, so cells 0–3 are 28–31 January in grey, cell 4 is 1
        // February, cell 32 is the 29th and cell 33 is 1 March in grey. Going back two months and
        // forward one reaches 2024/1, where cell 0 is 31 December and cell 1 is the 1st. In that
        // grid cell 36 is 5 February, which fills the boxes and hides the popup. Reopening shows
        // February again, where cell 0 gives 2024-1-28.
        Assert.Equal("visible 2024/02 28grey 31grey 1 29 1grey 2023/12 2024/1 31grey 1 2024-2-5 none 2024-1-28", result);
    }

    [Fact]
    public void ValidateCorrectsTheBoxes()
    {
        string result = InBrowser(Boxes + "var out = [];"
            + "[['2023', '2', '30'], ['2025', '1', '31'], ['2024', '2', '29'], ['99999', '13', '31'], ['2024', 'x', '0']].forEach(function (v) {"
            + "  set(v[0], v[1], v[2]); validate('calendar'); out.push(show()); });"
            + "return out.join(' ');");
        DateTime today = DateTime.Today;
        // Expected from the cases: a valid date is kept, and a day that does not fit its month
        // becomes 10. An impossible year or month becomes today's. The day 31 then survives only
        // when today's month has 31 days; otherwise it becomes 10.
        string badMonthDay = DateTime.DaysInMonth(today.Year, today.Month) == 31 ? "31" : "10";
        Assert.Equal("2023-2-10 2025-1-31 2024-2-29 " + today.Year + "-" + today.Month + "-" + badMonthDay + " 2024-" + today.Month + "-10", result);
    }
}
