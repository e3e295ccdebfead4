/*
 * Runs the installer entry point end to end against throwaway site folders under the temp
 * directory. Site lays out the files and folders. Run calls Main with a target directory and two
 * accounts while a background thread polls the open forms, records each caption and closes the
 * form. Each fact then checks the folders, renamed standard pages and configuration left on disk,
 * and the captions that were shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

public class InstallerTests
{
    const string Reminder = "IIS Setting Reminder";
    const string Pages = "design/webcontent/";
    static readonly string Tool = typeof(ConfigurationTool.Program).Assembly.Location;

    // Lays a fresh site: a path ending in '/' is a folder, any other an empty file
    static string Site(params string[] paths)
    {
        // The GUID name keeps tests apart. The trailing '/' lets paths be joined by plain
        // concatenation.
        string site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        foreach (string path in paths)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(site + path));
            // Each file's content is its own relative path, so later asserts can tell which file
            // ended up under a given name.
            if (!path.EndsWith("/"))
                File.WriteAllText(site + path, path);
        }
        return site;
    }

    // Runs the example's entry as a user's run does; returns the captions of the boxes shown, each closed here,
    // with " (no configuration)" added where the configuration file was not there yet when the box showed
    static List<string> Run(string site, string web = "web", string builder = "builder")
    {
        List<string> boxes = new List<string>();
        bool done = false;
        Thread closer = new Thread(() =>
        {
            HashSet<Form> seen = new HashSet<Form>();
            // The volatile read makes the loop see the flag that the test thread sets after Main
            // returns.
            while (!Volatile.Read(ref done))
            {
                Thread.Sleep(50);
                Form[] open;
                // Enumeration throws if another thread changes the collection, and the poll is
                // then retried.
                try { open = Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { continue; }
                // A form without a handle is left for a later poll. The seen set stops a form from
                // being recorded twice while its close is still pending.
                foreach (Form form in open.Where(f => f.IsHandleCreated && seen.Add(f)))
                {
                    // The configuration check runs when the caption is recorded, which shows
                    // whether the tool had written the file before the box appeared.
                    boxes.Add(form.Text + (File.Exists(site + "config/sobekcm.config") ? "" : " (no configuration)"));
                    // Invoke runs the close on the thread that owns the form.
                    form.Invoke(new Action(form.Close));
                }
            }
        });
        closer.Start();
        // Mixed '/' and '-' prefixes check that both are accepted.
        int code = Example.Program.Main(new[] { "/targetdir=" + site, "/webaccount=" + web, "-builderaccount=" + builder });
        Volatile.Write(ref done, true);
        // Join waits for the last poll to finish, so boxes is complete before it is returned.
        closer.Join();
        Assert.Equal(0, code);
        return boxes;
    }

    [Fact]
    public void CreatesTheWorkingFolders()
    {
        string site = Site("config/sobekcm.config");
        Run(site);
        foreach (string folder in new[] { "mySobek/InProcess", "design/extra/logs", "design/extra/searchtips", "design/extra/stats", "data/rss" })
            Assert.True(Directory.Exists(site + folder), folder);
    }

    [Fact]
    public void PutsTheStandardPagesInPlace()
    {
        string fresh = Site("config/sobekcm.config", Pages + "default (standard).html", Pages + "logon/help.html", Pages + "logon/help (standard).html",
            Pages + "technical/javascriptrequired (standard).html", "design/aggregations/all (standard)/");
        Run(fresh);
        // The content proves default.html came from renaming its standard copy. An existing
        // help.html keeps its own content, and its standard copy is removed.
        Assert.Equal(Pages + "default (standard).html", File.ReadAllText(fresh + Pages + "default.html"));
        Assert.Equal(Pages + "logon/help.html", File.ReadAllText(fresh + Pages + "logon/help.html"));
        Assert.False(File.Exists(fresh + Pages + "logon/help (standard).html"));
        Assert.True(File.Exists(fresh + Pages + "technical/javascriptrequired.html"));
        Assert.True(Directory.Exists(fresh + "design/aggregations/all"));
        Assert.False(Directory.Exists(fresh + "design/aggregations/all (standard)"));

        // When every target already exists, the standard aggregation folder is left where it is.
        string custom = Site("config/sobekcm.config", Pages + "default.html", Pages + "logon/help.html", Pages + "technical/javascriptrequired.html",
            "design/aggregations/all/", "design/aggregations/all (standard)/");
        Run(custom);
        Assert.True(Directory.Exists(custom + "design/aggregations/all (standard)"));
    }

    [Fact]
    public void MissingStandardPageStopsTheRenamesAfterIt()
    {
        string site = Site("config/sobekcm.config", Pages + "logon/help (standard).html", "design/aggregations/all (standard)/");
        // No default (standard).html exists, so neither help.html nor the aggregation folder is
        // renamed, and only the reminder shows.
        Assert.Equal(new[] { Reminder }, Run(site));
        Assert.False(File.Exists(site + Pages + "logon/help.html"));
        Assert.False(Directory.Exists(site + "design/aggregations/all"));
    }

    [Fact]
    public void ConfiguredSiteShowsOnlyTheReminder()
    {
        string site = Site("config/sobekcm.config");
        File.Copy(Tool, site + "config/SobekCM_Web_Configuration.exe");
        Assert.Equal(new[] { Reminder }, Run(site));
        // The content is still its own path, so an existing configuration is not rewritten.
        Assert.Equal("config/sobekcm.config", File.ReadAllText(site + "config/sobekcm.config"));
    }

    [Fact]
    public void MissingToolShowsTheErrorBoxAndNoReminder()
    {
        // With no tool and no configuration, the only box has an empty caption and shows before
        // any configuration exists.
        Assert.Equal(new[] { " (no configuration)" }, Run(Site("config/")));
    }

    [Fact]
    public void ToolWritesTheAccountsAsGivenBeforeTheReminder()
    {
        string site = Site("config/");
        File.Copy(Tool, site + "config/SobekCM_Web_Configuration.exe");
        // Account names with spaces, quotes, backslashes and a trailing backslash must reach the
        // XML unchanged.
        Assert.Equal(new[] { Reminder }, Run(site, "IIS APPPOOL\\web \"site\"", "DOMAIN\\builder\\"));
        XmlDocument configuration = new XmlDocument();
        configuration.Load(site + "config/sobekcm.config");
        Assert.Equal("IIS APPPOOL\\web \"site\"", configuration.SelectSingleNode("//WebAccount").InnerText);
        Assert.Equal("DOMAIN\\builder\\", configuration.SelectSingleNode("//BuilderAccount").InnerText);
    }
}
