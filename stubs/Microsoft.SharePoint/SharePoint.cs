// Stand-in for the SharePoint 2013 server object model (Microsoft.SharePoint.dll), which can't be had
// here: only the members the web part uses. The current site is the request's application URL; its
// users and groups are read from the site file (XML) named by the appSetting "SPSiteFile".
namespace Microsoft.SharePoint
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Xml.Linq;

    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get { return Site.RootWeb; } }

        public static SPContext Current
        {
            get
            {
                var http = HttpContext.Current;
                var context = (SPContext)http.Items[typeof(SPContext)];
                if (context == null)
                {
                    var url = http.Request.Url.GetLeftPart(UriPartial.Authority) + http.Request.ApplicationPath.TrimEnd('/');
                    var file = Path.Combine(HttpRuntime.AppDomainAppPath, ConfigurationManager.AppSettings["SPSiteFile"]);
                    http.Items[typeof(SPContext)] = context = new SPContext { Site = new SPSite(url, XElement.Load(file)) };
                }
                return context;
            }
        }
    }

    public class SPSite
    {
        public SPSite(string url, XElement site)
        {
            Url = url;
            RootWeb = new SPWeb(this, site);
        }

        public string Url { get; private set; }
        public SPWeb RootWeb { get; private set; }
    }

    public class SPWeb
    {
        internal SPWeb(SPSite site, XElement file)
        {
            Site = site;
            Users = new SPUserCollection(file.Elements("user"));
            AllUsers = new SPUserCollection(file.Descendants("user").GroupBy(u => (string)u.Attribute("id")).Select(g => g.First()));
            // Groups and SiteGroups are one collection here. In SharePoint, SiteGroups holds every
            // group of the site collection and Groups only those with rights on this web.
            Groups = SiteGroups = new SPGroupCollection(file.Elements("group").Select(g => new SPGroup(g)));
            SiteUserInfoList = new SPList { ID = (Guid)file.Attribute("userInfoListId") };
        }

        public string Url { get { return Site.Url; } }
        public SPSite Site { get; private set; }
        public SPGroupCollection Groups { get; private set; }
        public SPGroupCollection SiteGroups { get; private set; }
        public SPUserCollection Users { get; private set; }
        public SPUserCollection AllUsers { get; private set; }
        public SPList SiteUserInfoList { get; private set; }
    }

    public class SPList
    {
        public Guid ID { get; internal set; }
    }

    public class SPGroup
    {
        internal SPGroup(XElement group)
        {
            ID = (int)group.Attribute("id");
            Name = (string)group.Attribute("name");
            // This value comes from the file and defaults to true, rather than being worked out
            // for the signed-in user as SharePoint does.
            CanCurrentUserViewMembership = (bool?)group.Attribute("canView") ?? true;
            Users = new SPUserCollection(group.Elements("user"));
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public bool CanCurrentUserViewMembership { get; private set; }
        public SPUserCollection Users { get; private set; }
    }

    public class SPUser
    {
        internal SPUser(XElement user)
        {
            ID = (int)user.Attribute("id");
            Name = (string)user.Attribute("name");
            LoginName = (string)user.Attribute("login");
            Email = (string)user.Attribute("email") ?? "";
            IsDomainGroup = (bool?)user.Attribute("domainGroup") ?? false;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public string LoginName { get; private set; }
        public string Email { get; private set; }
        public bool IsDomainGroup { get; private set; }
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly List<SPUser> _users;

        internal SPUserCollection(IEnumerable<XElement> users)
        {
            _users = users.Select(u => new SPUser(u)).ToList();
        }

        public SPUser GetByEmail(string emailAddress)
        {
            var user = _users.FirstOrDefault(u => string.Equals(u.Email, emailAddress, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                throw new InvalidOperationException("The user with email " + emailAddress + " cannot be found.");
            }
            return user;
        }

        public IEnumerator GetEnumerator()
        {
            return _users.GetEnumerator();
        }
    }

    public class SPGroupCollection : IEnumerable
    {
        private readonly List<SPGroup> _groups;

        internal SPGroupCollection(IEnumerable<SPGroup> groups)
        {
            _groups = groups.ToList();
        }

        public SPGroup this[string name]
        {
            // A name that matches no group gives null here, whereas SharePoint's indexer throws.
            get { return _groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator GetEnumerator()
        {
            return _groups.GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    using System.Web;
    using System.Web.UI;

    /// <summary>Renders a stylesheet link to Name.</summary>
    public class CssRegistration : Control
    {
        public string Name { get; set; }
        public string After { get; set; }

        /// <summary>
        /// After is ignored and the link is written where the control stands, whereas SharePoint's
        /// CssRegistration hands the sheet to CssLink, which places and orders the links.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"{0}\"/>", HttpUtility.HtmlAttributeEncode(Name));
        }
    }
}
