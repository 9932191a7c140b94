/*
 * Checks that each help id in the window's source, taken from a `true, "eidconfig-..."` argument,
 * has a matching sect1 section in the installed manual. Exactly four distinct ids must be found.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class HelpTests
{
    [Fact]
    public void InstalledManualHasASectionForEachHelpIdTheWindowNames ()
    {
        string manual = File.ReadAllText ("/usr/share/gnome/help/eIDconfig-belgium/C/eIDconfig-belgium.xml");
        string window = File.ReadAllText (Path.Combine (Stand.Repo, "src", "EidConfigWindow.cs"));
        var ids = Regex.Matches (window, "true, \"(eidconfig-[a-z]+)\"").Cast<Match> ().Select (m => m.Groups[1].Value).Distinct ().ToList ();
        Assert.Equal (4, ids.Count);
        foreach (string id in ids)
            Assert.Contains ("<sect1 id=\"" + id + "\">", manual);
    }
}
