/*
 * These are end-to-end tests of the web part in the example host. An xUnit class fixture runs
 * example/host.sh to start the host once for the class and stops it at the end, and each test
 * talks to the page over HTTP as a browser would. Configure GETs the page, posts the Edit event,
 * then posts every setting with OK. The host keeps the applied settings across requests and tests,
 * so every setting is sent each time. The reply is read with regular expressions: Nodes takes the
 * tree rows, Texts their visible text, and Click posts tree events back.
 */
namespace Skupine_Web_Part.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>Starts the example host as the README does (sample site and directory) and stops it.</summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Walks up from the test binary's folder to the folder that holds SkupineWP.slnx; the host
        /// script and the trace log are located from there.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public Host()
        {
            // A failed start fails the fixture, and with it every test of the class; Dispose
            // ignores the exit code of stop.
            Assert.Equal(0, Run("start"));
        }

        public void Dispose()
        {
            Run("stop");
        }

        private static string FindRoot(string dir)
        {
            // BaseDirectory ends in a slash, and GetDirectoryName("/r/bin/") gives "/r/bin", the
            // same folder, so without TrimEnd the walk would never rise. If the file is nowhere
            // above, the walk ends in an exception.
            return File.Exists(Path.Combine(dir, "SkupineWP.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        private static int Run(string command)
        {
            using (var process = Process.Start("bash", Path.Combine(Root, "example/host.sh") + " " + command))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    /// <summary>Drives the page as a browser would: GETs it and posts its form back.</summary>
    public class WebPartTests : IClassFixture<Host>
    {
        private const string Url = Site + "/Default.aspx";
        private const string Site = "http://127.0.0.1:8080";
        /// <summary>
        /// This is the name prefix of the tool pane's fields: ASP.NET joins naming-container IDs
        /// with '$' in name attributes and with '_' in id attributes, as the last test shows.
        /// </summary>
        private const string Editor = "SkupineWP1_editorPart$";
        private const string OuView = "Display users and groups from specific OU";
        private const string Staff = "ou=Staff,dc=example,dc=local";
        /// <summary>
        /// The ampersands are written as &amp;amp; because this URL is matched against attribute
        /// markup; each test appends the user's ID.
        /// </summary>
        private const string UserInfo = Site + "/_layouts/listform.aspx?PageType=4&amp;ListId=3f2504e0-4f89-11d3-9a0c-0305e82c3301&amp;ID=";

        private static string Get()
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(Url);
            }
        }

        /// <summary>
        /// Builds the form a browser would send: each named input except submit buttons, including
        /// hidden view-state fields, checkboxes only when checked, and each select's chosen option.
        /// The entries in extra then override that form.
        /// </summary>
        private static string Post(string page, NameValueCollection extra)
        {
            var form = new NameValueCollection();
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
            {
                var name = Attribute(input.Value, "name");
                var type = Attribute(input.Value, "type");
                // Unchecked boxes are left out, as browsers do, which is how the server learns
                // they are off. Submit buttons are left out so that only a button named in extra
                // counts as pressed.
                if (name != null && type != "submit" && (type != "checkbox" || input.Value.Contains("checked")))
                {
                    form[name] = Attribute(input.Value, "value") ?? "";
                }
            }
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]*)\".*?</select>", RegexOptions.Singleline))
            {
                var selected = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                // If no option is marked selected, the first option is sent, as a browser would.
                form[WebUtility.HtmlDecode(select.Groups[1].Value)] = WebUtility.HtmlDecode((selected.Success ? selected : Regex.Match(select.Value, "<option value=\"([^\"]*)\"")).Groups[1].Value);
            }
            foreach (string key in extra)
            {
                form.Remove(key);
                // A null value in extra removes the field; for example, check(false) gives null,
                // so that checkbox posts as unchecked.
                if (extra[key] != null)
                {
                    form[key] = extra[key];
                }
            }
            using (var client = new WebClient())
            {
                // After OK the host redirects, and WebClient follows the redirect with a GET, so
                // the string returned is the redisplayed page.
                return Encoding.UTF8.GetString(client.UploadValues(Url, form));
            }
        }

        private static string Attribute(string tag, string name)
        {
            var match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        private static string OpenToolPane()
        {
            // The reply holds the tool pane filled with the current settings, as
            // ToolPaneShowsCurrentSettingsAndOkAppliesThem checks.
            return Post(Get(), new NameValueCollection { { "__EVENTTARGET", "EditButton" } });
        }

        /// <summary>Sets every setting through the tool pane and presses OK; the page then shows the web part.</summary>
        private static string Configure(string opcije = "Display site users", string ou = "", bool showErrors = false, bool useCustomCssFile = false,
            string customCssFileUrl = "", bool displayUserDetails = false, bool displayLyncStatus = false, string displayLyncStatusAttribute = "UPN",
            string ldapQuery = "localhost:3890")
        {
            // A checked box posts "on", the value browsers send for a box without a value
            // attribute; null makes Post drop the field.
            Func<bool, string> check = on => on ? "on" : null;
            // The parameter defaults bring back a plain site view, whatever an earlier test
            // stored.
            return Post(OpenToolPane(), new NameValueCollection
            {
                { Editor + "Opcije", opcije }, { Editor + "LdapQuery", ldapQuery }, { Editor + "Ou", ou },
                { Editor + "ShowErrors", check(showErrors) }, { Editor + "UseCustomCssFile", check(useCustomCssFile) },
                { Editor + "CustomCssFileUrl", customCssFileUrl }, { Editor + "DisplayUserDetails", check(displayUserDetails) },
                { Editor + "DisplayLyncStatus", check(displayLyncStatus) }, { Editor + "DisplayLyncStatusAttribute", displayLyncStatusAttribute },
                { "OkButton", "OK" },
            });
        }

        /// <summary>Posts a TreeView event back, e.g. "ec|0" to toggle the first root node.</summary>
        private static string Click(string page, string argument)
        {
            // As the tests use it, the number after "ec|" or "sel|" is the root node's position,
            // so "ec|3" in the plain site view is Staff Security.
            return Post(page, new NameValueCollection { { "__EVENTTARGET", "SkupineWP1$TreeView1" }, { "__EVENTARGUMENT", argument } });
        }

        /// <summary>The rendered nodes, in order: each node's row of markup.</summary>
        private static List<string> Nodes(string page)
        {
            // Each rendered node is a table row whose text cell carries white-space:nowrap; the
            // lazy match with Singleline stops each row at its first </tr>.
            return Regex.Matches(page, "<tr>(.*?white-space:nowrap;.*?)</tr>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        private static List<string> Texts(string page)
        {
            return Nodes(page).Select(Text).ToList();
        }

        private static string Text(string node)
        {
            var cell = Regex.Match(node, "white-space:nowrap;\">(.*)</td>", RegexOptions.Singleline).Groups[1].Value;
            // Strips the tags, decodes entities and collapses whitespace, so "<a href='#'>Eva
            // Zupan (Partners)</a>" reads "Eva Zupan (Partners)".
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(cell, "<[^>]+>", "")), @"\s+", " ").Trim();
        }

        private static string Node(string page, string text)
        {
            // Single throws when a text is on no row or on several rows, so where a name repeats,
            // as with the two Bojan Kralj rows, the tests index Nodes instead.
            return Nodes(page).Single(n => Text(n) == text);
        }

        private static string ErrorLabel(string page)
        {
            return Regex.Match(page, "<span id=\"SkupineWP1_lblErrors\">(.*?)</span>").Groups[1].Value;
        }

        [Fact]
        public void SiteViewShowsWebGroupsUsersAndDomainGroups()
        {
            var page = Configure();

            Assert.Equal(new[] { "Team Site Owners", "Team Site Visitors", "Ana Novak", "Staff Security", "Bojan Kralj" }, Texts(page));
            Assert.Contains("href=\"" + Site + "/_layouts/userdisp.aspx?id=3\" target=\"_blank\"", Node(page, "Team Site Owners"));
            Assert.Contains(Site + "/_layouts/images/ADGroupMembersWebPart/group.png", Node(page, "Team Site Owners"));
            Assert.DoesNotContain("userdisp.aspx", Node(page, "Team Site Visitors"));
            Assert.Contains("href=\"" + UserInfo + "7\" target=\"_blank\"", Node(page, "Ana Novak"));
            Assert.Contains(Site + "/_layouts/images/ADGroupMembersWebPart/user.png", Node(page, "Ana Novak"));
            var domainGroup = Node(page, "Staff Security");
            Assert.Contains(Site + "/_layouts/images/ADGroupMembersWebPart/Domaingroup.png", domainGroup);
            Assert.Contains("Expand Staff Security", domainGroup);
            Assert.DoesNotContain("Expand Ana Novak", Node(page, "Ana Novak"));
        }

        [Fact]
        public void ExpandingSiteGroupListsMembersUnlessMembershipIsHidden()
        {
            // Presence on makes the tree populate on the server, where Mono keeps the node text.
            var page = Configure(displayLyncStatus: true);

            var owners = Click(page, "ec|0");
            Assert.Equal(new[] { "Team Site Owners", "Ana Novak", "Eva Zupan", "Staff Security", "Team Site Visitors" }, Texts(owners).Take(5));
            Assert.Contains("href='" + UserInfo + "12'", Node(owners, "Eva Zupan"));
            Assert.Contains("Domaingroup.png", Nodes(owners)[3]);

            var visitors = Click(page, "ec|1");
            // Expanding Team Site Visitors adds nothing, because that group's membership can't be
            // viewed.
            Assert.Equal(Texts(page), Texts(visitors));
        }

        [Fact]
        public void ExpandingDomainGroupInSiteViewListsDirectoryMembersLinkedToSiteUsers()
        {
            var page = Click(Configure(displayLyncStatus: true), "ec|3");

            // Skip(3) drops Owners, Visitors and Ana Novak, and the members follow Staff Security.
            // Bojan Kralj appears as a member and again as a later root, so Nodes(page)[5] is the
            // member, which has no site link.
            Assert.Equal(new[] { "Staff Security", "Ana Novak (Staff)", "Bojan Kralj", "Staff Leads", "Eva Zupan (Partners)", "Bojan Kralj" }, Texts(page).Skip(3));
            Assert.Contains("href=\"" + UserInfo + "7\" target=\"_blank\"", Node(page, "Ana Novak (Staff)"));
            Assert.Contains("href=\"" + UserInfo + "12\" target=\"_blank\"", Node(page, "Eva Zupan (Partners)"));
            var unlinked = Nodes(page)[5];
            Assert.DoesNotContain("listform.aspx", unlinked);
            Assert.DoesNotContain("_blank", unlinked);
            Assert.Contains("Domaingroup.png", Node(page, "Staff Leads"));
            Assert.Contains("Expand Staff Leads", Node(page, "Staff Leads"));
        }

        [Fact]
        public void OuViewListsEnabledUsersThenSecurityGroups()
        {
            // Within the Staff OU only its entries are listed; an empty OU also brings in the
            // Partners users and group, with users before groups in both cases.
            Assert.Equal(new[] { "Ana Novak (Staff)", "Bojan Kralj", "Staff Leads", "Staff Security" }, Texts(Configure(OuView, Staff)));

            var page = Configure(OuView);
            Assert.Equal(new[] { "Ana Novak (Staff)", "Bojan Kralj", "Eva Zupan (Partners)", "Filip Horvat (Partners)", "Staff Leads", "Staff Security", "Partners Security" }, Texts(page));
            Assert.Contains("Domaingroup.png", Node(page, "Partners Security"));
            Assert.DoesNotContain("href=\"http", Node(page, "Eva Zupan (Partners)"));
        }

        [Fact]
        public void ExpandingSecurityGroupInOuViewListsMembersFromAnywhereWithoutLinks()
        {
            // In the Staff OU view, "sel|3" picks Staff Security, whose members follow the four
            // roots; Eva Zupan is listed even though she sits outside that OU.
            var page = Click(Configure(OuView, Staff, displayLyncStatus: true), "sel|3");

            Assert.Equal(new[] { "Ana Novak (Staff)", "Bojan Kralj", "Staff Leads", "Eva Zupan (Partners)" }, Texts(page).Skip(4));
            Assert.All(Nodes(page).Skip(4), n => Assert.DoesNotContain("listform.aspx", n));
            Assert.Contains("<a href='#'>Eva Zupan (Partners)</a>", Node(page, "Eva Zupan (Partners)"));
        }

        [Fact]
        public void ExpandingUserShowsEmailAndPhone()
        {
            var page = Click(Configure(OuView, Staff, displayUserDetails: true, displayLyncStatus: true), "sel|0");

            // Selecting the user adds the email and phone as child rows before the next root.
            Assert.Equal(new[] { "Ana Novak (Staff)", "Email: ana.novak@example.local", "Phone: +386 1 555 0101", "Bojan Kralj" }, Texts(page).Take(4));
            Assert.Contains("<a href='mailto:ana.novak@example.local'>ana.novak@example.local</a>", Nodes(page)[1]);

            var site = Click(Configure(displayUserDetails: true, displayLyncStatus: true), "ec|2");
            Assert.Equal(new[] { "Ana Novak", "Email: ana.novak@example.local", "Phone: +386 1 555 0101" }, Texts(site).Skip(2).Take(3));
        }

        [Theory]
        [InlineData("UPN", "anovak@example.local")]
        [InlineData("mail", "ana.novak@example.local")]
        [InlineData("proxyAddress", "sip:anovak@sip.example.local")]
        public void PresenceMarkupCarriesTheChosenSipAddress(string attribute, string sip)
        {
            var node = Node(Configure(displayLyncStatus: true, displayLyncStatusAttribute: attribute), "Ana Novak");

            Assert.Contains("class=ms-imnSpan", node);
            Assert.Contains("sip='" + sip + "'", node);
            Assert.Contains("<a href='" + UserInfo + "7'>Ana Novak</a>", node);
        }

        [Fact]
        public void ExpandAllAndCollapseAll()
        {
            var page = Configure(OuView, Staff, displayLyncStatus: true);

            var expanded = Post(page, new NameValueCollection { { "SkupineWP1$groupMembersButtonExpandAll", "Expand All" } });
            // The button's name is posted as the pressed button. Expand All opens nested groups
            // too, so Staff Leads lists Ana Novak again under Staff Security.
            Assert.Equal(new[] { "Ana Novak (Staff)", "Bojan Kralj", "Staff Leads", "Ana Novak (Staff)", "Staff Security", "Ana Novak (Staff)", "Bojan Kralj", "Staff Leads", "Ana Novak (Staff)", "Eva Zupan (Partners)" }, Texts(expanded));

            var collapsed = Post(expanded, new NameValueCollection { { "SkupineWP1$groupMembersButtonCollapseAll", "Collapse All" } });
            Assert.Equal(Texts(page), Texts(collapsed));
        }

        [Fact]
        public void DirectoryErrorIsShownOnlyWithShowErrorsAndIsTraced()
        {
            var log = Path.Combine(Host.Root, "example/App_Data/trace.log");
            // Counts the characters already in the log so that the check below sees only what this
            // request added.
            var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;

            var page = Configure(OuView, "ou=Nowhere,dc=example,dc=local", showErrors: true);
            Assert.Empty(Nodes(page));
            Assert.Equal("There were some errors displaying users and groups: <strong>Error querying Active Directory. Check your ldap filter. No Such Object</strong>", ErrorLabel(page));
            Assert.Contains("No Such Object", File.ReadAllText(log).Substring(logged));

            Assert.Equal("", ErrorLabel(Configure(OuView, "ou=Nowhere,dc=example,dc=local")));

            // A site view whose directory can't be reached shows the error instead of failing the page.
            Assert.StartsWith("There were some errors displaying users and groups: <strong>", ErrorLabel(Configure(showErrors: true, ldapQuery: "localhost:1")));
        }

        [Fact]
        public void StylesheetIsLinkedUnderSiteOrFromCustomUrl()
        {
            const string link = "<link rel=\"stylesheet\" type=\"text/css\" href=\"{0}\"/>";
            var css = Site + "/Style library/AdGroupMembersWebPart/AdGroupWebPartStyling.css";
            Assert.Contains(string.Format(link, css), Configure());
            // The custom URL is used only when the box is checked and the URL is not empty; either
            // one alone keeps the default sheet under the site.
            Assert.Contains(string.Format(link, css), Configure(useCustomCssFile: true));
            Assert.Contains(string.Format(link, "/custom.css"), Configure(useCustomCssFile: true, customCssFileUrl: "/custom.css"));
            Assert.Contains(string.Format(link, css), Configure(customCssFileUrl: "/custom.css"));
            using (var client = new WebClient())
            {
                Assert.Contains("#groupMembersWebPartWrapper", client.DownloadString(css));
            }
        }

        [Fact]
        public void ToolPaneShowsCurrentSettingsAndOkAppliesThem()
        {
            Assert.Equal("Team Site Owners", Texts(Configure()).First());
            // This call leaves OU view, the Staff OU, ShowErrors and mail stored, and the tool
            // pane must show them.
            Assert.Equal("Ana Novak (Staff)", Texts(Configure(OuView, Staff, showErrors: true, displayLyncStatusAttribute: "mail")).First());

            var pane = OpenToolPane();
            Assert.Contains("<option selected=\"selected\" value=\"" + OuView + "\">", pane);
            Assert.Contains("value=\"" + Staff + "\"", pane);
            Assert.Contains("value=\"localhost:3890\"", pane);
            Assert.Matches("id=\"SkupineWP1_editorPart_ShowErrors\" type=\"checkbox\"[^>]* checked=\"checked\"", pane);
            // DisplayLyncStatus was left at its default of false, so its box must not be checked.
            Assert.DoesNotMatch("id=\"SkupineWP1_editorPart_DisplayLyncStatus\" type=\"checkbox\"[^>]* checked", pane);
            Assert.Contains("<option selected=\"selected\" value=\"mail\">", pane);
        }
    }
}
