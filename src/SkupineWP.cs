/*
 * Shows users and groups as an expandable tree inside a SharePoint web part, drawing either on the
 * current site's groups and users or on directory users and groups found through
 * System.DirectoryServices.AccountManagement. OnInit builds the child controls and registers a
 * stylesheet. On the first, non-postback request, Page_Load fills the root level according to
 * Opcije. TreeView1_OnTreeNodePopulate adds children when an on-demand node is expanded, reading
 * the kind tag at the end of the node's Value (SpGroup, SecurityGroup or ;user;login) to choose
 * the lookup. Errors from both phases collect in _errors and reach lblErrors only when ShowErrors
 * is set.
 */
namespace Skupine_Web_Part.SkupineWP
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Reflection;
    using System.Web;
    using System.Web.Hosting;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Xml.Serialization;
    using AdGroupMembersWebPart.Classes.Logging;

    /// <summary>
    /// Web part whose shared settings are edited through SkupineEditor, supplied by the
    /// IWebEditable members at the end of the class.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class SkupineWP : WebPart, IWebEditable
    {
        #region "Properties"
        #pragma warning disable 1591

        /// <summary>
        /// Child controls. Each field is assigned by its matching build method below, so all of
        /// them stay null until InitializeControl runs from OnInit.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button groupMembersButtonExpandAll;
        
        protected global::System.Web.UI.WebControls.Button groupMembersButtonCollapseAll;
        
        protected global::System.Web.UI.WebControls.Label lblExecTime;
        
        protected global::System.Web.UI.WebControls.Label lblNumberOfObjects;
        
        protected global::System.Web.UI.WebControls.TreeView TreeView1;
        
        protected global::System.Web.UI.WebControls.Label lblErrors;

        #pragma warning restore 1591
        
        /// <summary>
        /// Lets the part be used where a TemplateControl is expected by returning its
        /// TemplateControl; a null part converts to null.
        /// </summary>
        public static implicit operator global::System.Web.UI.TemplateControl(SkupineWP target) {
            return target == null ? null : target.TemplateControl;
        }
        
        /// <summary>
        /// Creates the Expand All button and stores it in its field. Removing the handler before
        /// adding it keeps at most one Click subscription from this method.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private global::System.Web.UI.WebControls.Button @__BuildControlgroupMembersButtonExpandAll() {
            global::System.Web.UI.WebControls.Button @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.Button();
            this.groupMembersButtonExpandAll = @__ctrl;
            @__ctrl.ApplyStyleSheetSkin(this.Page);
            @__ctrl.Text = "Expand All";
            @__ctrl.ID = "groupMembersButtonExpandAll";
            @__ctrl.Click -= new System.EventHandler(this.groupMembersButtonExpandAll_OnClick);
            @__ctrl.Click += new System.EventHandler(this.groupMembersButtonExpandAll_OnClick);
            return @__ctrl;
        }
        
        /// <summary>
        /// Creates the Collapse All button the same way, wiring its Click to
        /// groupMembersButtonCollapseAll_OnClick exactly once.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private global::System.Web.UI.WebControls.Button @__BuildControlgroupMembersButtonCollapseAll() {
            global::System.Web.UI.WebControls.Button @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.Button();
            this.groupMembersButtonCollapseAll = @__ctrl;
            @__ctrl.ApplyStyleSheetSkin(this.Page);
            @__ctrl.Text = "Collapse All";
            @__ctrl.ID = "groupMembersButtonCollapseAll";
            @__ctrl.Click -= new System.EventHandler(this.groupMembersButtonCollapseAll_OnClick);
            @__ctrl.Click += new System.EventHandler(this.groupMembersButtonCollapseAll_OnClick);
            return @__ctrl;
        }
        
        /// <summary>
        /// Creates the label kept in lblExecTime and gives it a fixed ID.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private global::System.Web.UI.WebControls.Label @__BuildControllblExecTime() {
            global::System.Web.UI.WebControls.Label @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.Label();
            this.lblExecTime = @__ctrl;
            @__ctrl.ApplyStyleSheetSkin(this.Page);
            @__ctrl.ID = "lblExecTime";
            return @__ctrl;
        }
        
        /// <summary>
        /// Creates the label kept in lblNumberOfObjects and gives it a fixed ID.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private global::System.Web.UI.WebControls.Label @__BuildControllblNumberOfObjects() {
            global::System.Web.UI.WebControls.Label @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.Label();
            this.lblNumberOfObjects = @__ctrl;
            @__ctrl.ApplyStyleSheetSkin(this.Page);
            @__ctrl.ID = "lblNumberOfObjects";
            return @__ctrl;
        }
        
        /// <summary>
        /// Creates the tree that holds every node this part adds.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private global::System.Web.UI.WebControls.TreeView @__BuildControlTreeView1() {
            global::System.Web.UI.WebControls.TreeView @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.TreeView();
            this.TreeView1 = @__ctrl;
            @__ctrl.ApplyStyleSheetSkin(this.Page);
            @__ctrl.ID = "TreeView1";
            // A depth of 0 renders every node collapsed, so on-demand nodes are filled only when a
            // user expands them.
            @__ctrl.ExpandDepth = 0;
            // The populate handler is what fills nodes created with PopulateOnDemand; without this
            // subscription such nodes would expand to nothing.
            @__ctrl.TreeNodePopulate -= new System.Web.UI.WebControls.TreeNodeEventHandler(this.TreeView1_OnTreeNodePopulate);
            @__ctrl.TreeNodePopulate += new System.Web.UI.WebControls.TreeNodeEventHandler(this.TreeView1_OnTreeNodePopulate);
            return @__ctrl;
        }
        
        /// <summary>
        /// Creates the label that Page_Load and the populate handler fill with encoded error text.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private global::System.Web.UI.WebControls.Label @__BuildControllblErrors() {
            global::System.Web.UI.WebControls.Label @__ctrl;
            @__ctrl = new global::System.Web.UI.WebControls.Label();
            this.lblErrors = @__ctrl;
            @__ctrl.ApplyStyleSheetSkin(this.Page);
            @__ctrl.ID = "lblErrors";
            return @__ctrl;
        }
        
        /// <summary>
        /// Adds the part's markup and controls to its Controls collection in document order: a
        /// wrapper with the two buttons, then the two labels, the tree and the error label inside a
        /// second wrapper. The literal strings supply the surrounding div elements and their ids
        /// and classes, which the stylesheet registered in OnInit can target.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void @__BuildControlTree(global::Skupine_Web_Part.SkupineWP.SkupineWP @__ctrl) {
            System.Web.UI.IParserAccessor @__parser = ((System.Web.UI.IParserAccessor)(@__ctrl));
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n\r\n<div id=\"groupMembersWebPartWrapper\">\r\n    <div id=\"groupMembersButtonsWrapper\">\r\n        <div class=\"groupMembersButtons groupMembersExpandAll\">\r\n            "));
            global::System.Web.UI.WebControls.Button @__ctrl1;
            @__ctrl1 = this.@__BuildControlgroupMembersButtonExpandAll();
            @__parser.AddParsedSubObject(@__ctrl1);
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n        </div>\r\n        <div class=\"groupMembersButtons groupMembersCollapseAll\">\r\n            "));
            global::System.Web.UI.WebControls.Button @__ctrl2;
            @__ctrl2 = this.@__BuildControlgroupMembersButtonCollapseAll();
            @__parser.AddParsedSubObject(@__ctrl2);
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n        </div>\r\n    </div>\r\n    <div id=\"groupMembersTreeViewWrapper\">\r\n        "));
            global::System.Web.UI.WebControls.Label @__ctrl3;
            @__ctrl3 = this.@__BuildControllblExecTime();
            @__parser.AddParsedSubObject(@__ctrl3);
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("<br />\r\n        "));
            global::System.Web.UI.WebControls.Label @__ctrl4;
            @__ctrl4 = this.@__BuildControllblNumberOfObjects();
            @__parser.AddParsedSubObject(@__ctrl4);
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n        "));
            global::System.Web.UI.WebControls.TreeView @__ctrl5;
            @__ctrl5 = this.@__BuildControlTreeView1();
            @__parser.AddParsedSubObject(@__ctrl5);
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n        "));
            global::System.Web.UI.WebControls.Label @__ctrl6;
            @__ctrl6 = this.@__BuildControllblErrors();
            @__parser.AddParsedSubObject(@__ctrl6);
            @__parser.AddParsedSubObject(new System.Web.UI.LiteralControl("\r\n    </div>\r\n</div>\r\n\r\n"));
        }
        
        /// <summary>
        /// Must run before the Load event, since it both creates the controls Page_Load uses and
        /// subscribes Page_Load itself; OnInit calls it for that reason.
        /// </summary>
        private void InitializeControl() {
            this.@__BuildControlTree(this);
            this.Load += new System.EventHandler(this.Page_Load);
        }
        
        /// <summary>
        /// Evaluates a data-binding expression against Page.GetDataItem(), so it is usable only
        /// while the page is data binding.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected virtual object Eval(string expression) {
            return global::System.Web.UI.DataBinder.Eval(this.Page.GetDataItem(), expression);
        }
        
        /// <summary>
        /// Formatted variant of Eval, using the same current data item.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected virtual string Eval(string expression, string format) {
            return global::System.Web.UI.DataBinder.Eval(this.Page.GetDataItem(), expression, format);
        }
        
        /// <summary>
        /// Shared setting passed as the name argument when PrincipalContext objects are created for
        /// directory lookups, and also passed through to DisplaySiteUsers and the Ou lookups.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string LdapQuery { get; set; }

        /// <summary>
        /// Chooses what Page_Load shows, by exact, case-sensitive comparison with two fixed
        /// strings; any other value leaves the tree empty on load. The populate handler also reads
        /// it to choose how directory group members are fetched.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string Opcije { get; set; }

        /// <summary>
        /// When not empty, passed as the container argument of the PrincipalContext, so the user
        /// and group searches in DisplayGroupsFromOu are limited to it.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string Ou { get; set; }

        /// <summary>
        /// When false, collected errors are still logged but never written to lblErrors.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public bool ShowErrors { get; set; }

        /// <summary>
        /// Takes effect only together with a non-empty CustomCssFileUrl; otherwise OnInit registers
        /// the default stylesheet.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public bool UseCustomCssFile { get; set; }

        [Personalizable(PersonalizationScope.Shared)]
        public string CustomCssFileUrl { get; set; }

        /// <summary>
        /// Makes person nodes on-demand and expand-on-select, so expanding one adds Email and Phone
        /// child nodes from the directory.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public bool DisplayUserDetails { get; set; }

        /// <summary>
        /// Switches person node text to presence markup from GetLyncStatusAttributeValue and makes
        /// Page_Load turn off client-side population of the tree.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public bool DisplayLyncStatus { get; set; }

        /// <summary>
        /// Chooses which directory value becomes the SIP address: "UPN", "mail" or "proxyAddress".
        /// Any other value leaves the address empty.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string DisplayLyncStatusAttribute { get; set; }

        /// <summary>
        /// Error text for the current request. Page_Load, the populate handler and the member
        /// lookups append to it, and the collected text is shown only through lblErrors.
        /// </summary>
        private string _errors = "";

        #endregion

        /// <summary>
        /// Base initialisation comes first, then the control tree, so child controls exist before
        /// Load fires. Then a stylesheet registration is added.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeControl();

            var cssReg = new CssRegistration();

            // Both the flag and a non-empty URL are needed; otherwise the default stylesheet from
            // the site's style library is used.
            if (UseCustomCssFile && !string.IsNullOrEmpty(CustomCssFileUrl))
            {
                cssReg.Name = CustomCssFileUrl;
            }
            else
            {
                // Adds a slash only when missing, e.g. a site URL ending in /sites/team becomes
                // /sites/team/Style library/AdGroupMembersWebPart/AdGroupWebPartStyling.css.
                cssReg.Name = string.Format("{0}{1}",
                                SPContext.Current.Site.Url.EndsWith("/") ? SPContext.Current.Site.Url : SPContext.Current.Site.Url + "/",
                                "Style library/AdGroupMembersWebPart/AdGroupWebPartStyling.css");
            }
            cssReg.ID = "groupMembersWebPartCssRegistration";
            // Orders this stylesheet after corev15.css, so its rules win over core rules of equal
            // specificity.
            cssReg.After = "corev15.css";
            // Added to the page's controls, not to the part's own, so the registration applies at
            // page level.
            Page.Controls.Add(cssReg);
        }

        /// <summary>
        /// Builds the root level only on the first request. Postbacks from the buttons or from node
        /// expansion reuse the tree the page restores rather than querying again.
        /// </summary>
        private void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                //If displaying user's status, wee need to populate list from server side
                TreeView1.EnableClientScript = !DisplayLyncStatus;
                // With client population off, expanding an on-demand node posts back to the server
                // instead of using a client callback.
                TreeView1.PopulateNodesFromClient = !DisplayLyncStatus;

                // Skips the directory and site queries during asynchronous partial postbacks.
                if (!ScriptManager.GetCurrent(Page).IsInAsyncPostBack)
                {
                    // Starts the request with no collected errors before either branch can append
                    // to them.
                    _errors = "";
                    if (Opcije == "Display site users")
                    {
                        try
                        {
                            DisplaySiteUsers(TreeView1, LdapQuery);
                        }
                        catch (Exception ex)
                        {
                            Logger.ToLog(ex);
                            // The message is appended as is, so several errors run together in one
                            // string.
                            _errors += ex.Message;
                            Logger.ToLogEvent(ex, "Error");
                        }
                    }
                    else if (Opcije == "Display users and groups from specific OU")
                    {
                        // A non-empty Ou limits the searches to that container; when it is empty,
                        // the context covers the whole domain named by LdapQuery.
                        if (!string.IsNullOrEmpty(Ou))
                        {
                            try
                            {
                                // Impersonate runs the directory queries as the process identity
                                // rather than the requesting user, and the using blocks undo that
                                // and dispose the context even when the query throws.
                                using (HostingEnvironment.Impersonate())
                                using (var principalContext = new PrincipalContext(ContextType.Domain, LdapQuery, Ou))
                                {
                                    DisplayGroupsFromOu(principalContext, TreeView1, LdapQuery);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.ToLog(ex);
                                _errors += "Error querying Active Directory. Check your ldap filter. " + ex.Message;
                                Logger.ToLogEvent(ex, "Error");
                            }
                        }
                        else
                        {
                            try
                            {
                                using (HostingEnvironment.Impersonate())
                                using (var principalContext = new PrincipalContext(ContextType.Domain, LdapQuery))
                                {
                                    DisplayGroupsFromOu(principalContext, TreeView1, LdapQuery);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.ToLog(ex);
                                _errors += "Error querying Active Directory. Check your ldap filter. " + ex.Message;
                                Logger.ToLogEvent(ex, "Error");
                            }
                        }
                    }
                }

                // Error text is HTML-encoded before it is placed inside the strong element, since
                // the label renders its Text as markup.
                if (!string.IsNullOrEmpty(_errors) && ShowErrors)
                {
                    lblErrors.Text = String.Format("There were some errors displaying users and groups: <strong>{0}</strong>", HttpUtility.HtmlEncode(_errors));
                }
            }
        }

        #region "Display Choosen Options"

        /// <summary>
        /// Adds the current web's SharePoint groups as root nodes, then its users: each person
        /// becomes a person node and each domain group a SecurityGroup node. Groups and domain
        /// groups are on-demand, so their members load only on expansion. The try inside the user
        /// loop lets the remaining users still be added when one fails.
        /// </summary>
        private void DisplaySiteUsers(TreeView treeView, string ldapQuery)
        {
            var web = SPContext.Current.Web;
            var site = SPContext.Current.Site;
            var siteUrl = site.Url;
            // The site collection's user information list ID goes into every listform.aspx link,
            // so a link opens the entry for that user ID in that list.
            var siteUserListId = site.RootWeb.SiteUserInfoList.ID;
            var groups = web.Groups;
            var users = web.Users;

            using (HostingEnvironment.Impersonate())
            {
                // Created inside the impersonation scope so that the presence lookups for every
                // user in the loop run as the process identity.
                var principalContext = new PrincipalContext(ContextType.Domain, ldapQuery);

                foreach (SPGroup group in groups)
                {
                    // A group links to its userdisp.aspx page only if the current user may view
                    // its membership; otherwise it gets no link and no target. The Guid keeps each
                    // Value unique, and the SpGroup suffix is what the populate handler checks
                    // with EndsWith.
                    CreateNewTreeNode(HttpUtility.HtmlEncode(group.Name), siteUrl + "/_layouts/images/ADGroupMembersWebPart/group.png",
                                                    group.CanCurrentUserViewMembership ? String.Format("{0}/_layouts/userdisp.aspx?id={1}", web.Url, group.ID) : "",
                                                    true, Guid.NewGuid() + ";SpGroup", true, null,
                                                    group.CanCurrentUserViewMembership ? "_blank" : "", treeView);
                }

                foreach (SPUser user in users)
                {
                    try
                    {
                        if (user.IsDomainGroup == false)
                        {
                            var userInfoUrl = String.Format("{0}/_layouts/listform.aspx?PageType=4&ListId={1}&ID={2}", siteUrl, siteUserListId, user.ID);

                            // The login name goes after ";user;" in Value, so the populate handler
                            // can split it out later to fetch the user's email and phone. Whether
                            // the node can expand follows DisplayUserDetails.
                            CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, user.LoginName, user.Name, userInfoUrl), siteUrl + "/_layouts/images/ADGroupMembersWebPart/user.png",
                                                userInfoUrl,
                                                DisplayUserDetails, Guid.NewGuid() + ";user;" + user.LoginName, DisplayUserDetails, null, "_blank", treeView);
                        }

                        // The two checks are complementary, so each site user yields exactly one
                        // node.
                        if (user.IsDomainGroup)
                        {
                            CreateNewTreeNode(HttpUtility.HtmlEncode(user.Name), siteUrl + "/_layouts/images/ADGroupMembersWebPart/Domaingroup.png",
                                                String.Format("{0}/_layouts/listform.aspx?PageType=4&ListId={1}&ID={2}", siteUrl, siteUserListId, user.ID),
                                                true, Guid.NewGuid() + ";SecurityGroup", true, null, "_blank", treeView);
                        }
                    }
                    catch (Exception exx)
                    {
                        Logger.ToLog(exx);
                        this._errors += exx.Message;
                        Logger.ToLogEvent(exx, "Error");
                    }
                }

                principalContext.Dispose();
            }
        }

        /// <summary>
        /// Returns the node text for a person: plain encoded name when presence is off, otherwise
        /// presence markup. It falls back to the plain encoded name if the lookup throws.
        /// </summary>
        private string GetLyncStatusAttributeValue(PrincipalContext principalContext, string userSamAccountName, string userName, string userInfoUrl)
        {
            string sipAddress;
            string lyncStatusHtml = "";

            // Check if we need to display Lync status
            if (DisplayLyncStatus)
            {
                try
                {
                    // Looks the account up by SamAccountName using whichever identifier the caller
                    // passed in.
                    var user = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName,
                        userSamAccountName);

                    // Stays empty when the account isn't found or DisplayLyncStatusAttribute
                    // matches no case, so the markup is still built, with an empty SIP value.
                    sipAddress = "";

                    if (user != null)
                    {
                        //Get user's sip uri
                        switch (DisplayLyncStatusAttribute)
                        {
                            case "UPN":
                                sipAddress = user.UserPrincipalName;
                                break;
                            case "mail":
                                sipAddress = user.EmailAddress;
                                break;
                            case "proxyAddress":
                                // Reads the raw proxyAddresses values. The last value starting
                                // with lowercase "sip:" wins, since the loop doesn't stop early,
                                // and the prefix is kept in the address.
                                System.DirectoryServices.PropertyCollection props = ((DirectoryEntry)user.GetUnderlyingObject()).Properties;
                                foreach (var prop in props["proxyAddresses"])
                                {
                                    if (prop.ToString().StartsWith("sip:"))
                                    {
                                        sipAddress = prop.ToString();
                                    }
                                }
                                break;
                        }
                    }

                    // The markup first closes an anchor element, then adds a presence image whose
                    // id gets a fresh Guid, then a new link to userInfoUrl ("#" when empty)
                    // showing the name. The SIP address is HTML-encoded for the attribute, and for
                    // the onload argument it is also JavaScript-string-encoded first.
                    lyncStatusHtml = string.Format("</A><SPAN class=ms-imnSpan>\r\n                                                        <A class=ms-imnlink onclick='IMNImageOnClick(event);return false;' href='javascript:;'>\r\n                                                            <IMG name=imnmark width=12 height=12 title='' class=ms-imnImg id=imn_{0},type=smtp alt='' src='/_layouts/images/imnhdr.gif' border=0 sip='{1}' onload='IMNRC(&quot;{4}&quot;)' ShowOfflinePawn='1'/>\r\n                                                        </A></SPAN><a href='{2}'>{3}</a>",
                        Guid.NewGuid(), HttpUtility.HtmlEncode(sipAddress), HttpUtility.HtmlEncode(String.IsNullOrEmpty(userInfoUrl) ? "#" : userInfoUrl), HttpUtility.HtmlEncode(userName),
                        HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(sipAddress)));
                }
                catch (Exception ex)
                {
                    Logger.ToLog(ex);
                    lyncStatusHtml = HttpUtility.HtmlEncode(userName);
                }
            }
            else
            {
                lyncStatusHtml = HttpUtility.HtmlEncode(userName);
            }

            return lyncStatusHtml;
        }

        /// <summary>
        /// Runs when an on-demand node is expanded and dispatches on the tag at the end of its
        /// Value. SpGroup loads SharePoint group members. SecurityGroup loads directory group
        /// members, by one of two routes chosen by Opcije. ;user; adds detail rows, only when
        /// DisplayUserDetails is set. The whole lookup runs under the process identity.
        /// </summary>
        protected void TreeView1_OnTreeNodePopulate(object sender, TreeNodeEventArgs e)
        {
            using (HostingEnvironment.Impersonate())
            {
                var site = SPContext.Current.Site;
                var siteUrl = site.Url;
                var web = SPContext.Current.Web;
                // The user information list ID is needed for the listform.aspx links on member
                // nodes.
                var userListId = site.RootWeb.SiteUserInfoList.ID;

                var treeNode = e.Node;

                //SharePoint group
                if (treeNode.Value.EndsWith("SpGroup"))
                {
                    try
                    {
                        // Node text was HTML-encoded when the node was created, so decoding it
                        // recovers the group name used for the lookup.
                        this.GetMembersOfSharePointGroup(HttpUtility.HtmlDecode(treeNode.Text), web, treeNode, userListId);
                    }
                    catch (Exception ex)
                    {
                        Logger.ToLog(ex);
                    }
                }

                //AD group
                else if (treeNode.Value.EndsWith("SecurityGroup"))
                {
                    try
                    {
                        var principalContext = new PrincipalContext(ContextType.Domain, LdapQuery);
                        // Outside the Ou mode, members come from GetMembersOfAdGroup using this
                        // context. In the Ou mode, GetGroupMembersFromSpecificOu opens its own
                        // context from LdapQuery.
                        if (Opcije != "Display users and groups from specific OU")
                        {
                            try
                            {
                                // The inner catch only logs, so a failed lookup leaves the node
                                // with no children and nothing in _errors.
                                GetMembersOfAdGroup(HttpUtility.HtmlDecode(treeNode.Text), principalContext, treeNode, siteUrl, web, userListId);
                            }
                            catch (Exception exxx)
                            {
                                Logger.ToLog(exxx);
                            }
                        }
                        else
                        {
                            try
                            {
                                GetGroupMembersFromSpecificOu(HttpUtility.HtmlDecode(treeNode.Text), treeNode, web.Site.Url, LdapQuery);
                            }
                            catch (Exception exxx)
                            {
                                Logger.ToLog(exxx);
                            }
                        }
                        principalContext.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.ToLog(ex);
                    }
                }
                else if (DisplayUserDetails && treeNode.Value.Contains(";user;"))
                {
                    // A PrincipalContext with no name binds to the domain of the machine running
                    // the code, not to LdapQuery.
                    using (var principalContext = new PrincipalContext(ContextType.Domain))
                    {
                        try
                        {
                            var splitValue =
                                treeNode.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            var user = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName,
                                splitValue.Last());
                            if (user != null)
                            {
                                // Detail rows have no link, no value and no on-demand population,
                                // so they end the branch. Email and phone are encoded before being
                                // placed into the node text.
                                CreateNewTreeNode("Email: <a href='mailto:" + HttpUtility.HtmlEncode(user.EmailAddress) + "'>" + HttpUtility.HtmlEncode(user.EmailAddress) + "</a>", "", "", false, "", false, treeNode, "", null);
                                CreateNewTreeNode("Phone: " + HttpUtility.HtmlEncode(user.VoiceTelephoneNumber), "", "", false, "", false, treeNode, "", null);
                            }
                        }
                        catch (Exception exx)
                        {
                            Logger.ToLog(exx);
                        }
                    }
                }
            }

            // Population runs after Page_Load, so errors it collects are shown here.
            if (!string.IsNullOrEmpty(_errors) && ShowErrors)
            {
                lblErrors.Text = String.Format("There were some errors displaying users and groups: <strong>{0}</strong>", HttpUtility.HtmlEncode(_errors));
            }
        }

        /// <summary>
        /// Looks the group up by name among the site collection's groups and, if the current user
        /// may see its membership, adds each member under treeNode. A person gets presence text and
        /// a display-form link, and a domain group gets an on-demand SecurityGroup node. Errors end
        /// the loop and are appended to _errors with a line break.
        /// </summary>
        private void GetMembersOfSharePointGroup(string groupName, SPWeb web, TreeNode treeNode, Guid userListId)
        {
            var group = web.SiteGroups[groupName];

            if (group != null)
            {
                var siteUrl = web.Site.Url;

                if (group.CanCurrentUserViewMembership)
                {
                    try
                    {

                        foreach (SPUser siteUser in @group.Users)
                        {
                            if (siteUser.IsDomainGroup == false)
                            {
                                // A fresh default-domain context is opened and disposed for each
                                // person, used only for the presence lookup.
                                using (var principalContext = new PrincipalContext(ContextType.Domain))
                                {
                                    var userInfoUrl = String.Format("{0}/_layouts/listform.aspx?PageType=4&ListId={1}&ID={2}", siteUrl, userListId, siteUser.ID);

                                    CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, siteUser.LoginName, siteUser.Name, userInfoUrl), siteUrl + "/_layouts/images/ADGroupMembersWebPart/user.png",
                                                        userInfoUrl,
                                                        DisplayUserDetails, Guid.NewGuid() + ";user;" + siteUser.LoginName, DisplayUserDetails, treeNode, "_blank", null);
                                }
                            }

                            if (siteUser.IsDomainGroup)
                            {
                                CreateNewTreeNode(HttpUtility.HtmlEncode(siteUser.Name), siteUrl + "/_layouts/images/ADGroupMembersWebPart/Domaingroup.png",
                                                    String.Format("{0}/_layouts/listform.aspx?PageType=4&ListId={1}&ID={2}", siteUrl, userListId, siteUser.ID),
                                                    true, Guid.NewGuid() + ";SecurityGroup", true, treeNode, "_blank", null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ToLog(ex);
                        _errors += ex.Message + Environment.NewLine;
                        Logger.ToLogEvent(ex, "Error");
                    }
                }
            }
        }

        /// <summary>
        /// Finds the directory group whose SamAccountName equals the decoded node text and adds its
        /// direct members under treeNode. Users get a display-form link only when their email
        /// matches a site collection user. Any other member becomes an on-demand SecurityGroup
        /// node, so nested groups open one level at a time.
        /// </summary>
        private void GetMembersOfAdGroup(string groupName, PrincipalContext principalContext, TreeNode treeNode, string siteUrl, SPWeb web, Guid userListId)
        {
            var spUsers = web.AllUsers;
            var domainGroup = GroupPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, groupName);

            if (domainGroup != null)
            {
                try
                {
                    //Get members of AD group
                    var memberPrincipals = domainGroup.GetMembers(false);


                    foreach (var memberPrincipal in memberPrincipals)
                    {
                        // Only members whose structural class is "user", compared in lowercase,
                        // are treated as people; every other class is shown as a group node.
                        if (memberPrincipal.StructuralObjectClass.ToLower() == "user")
                        {
                            try
                            {
                                // Refetches the member as a UserPrincipal to read its email and
                                // display name.
                                var user = UserPrincipal.FindByIdentity(principalContext, memberPrincipal.SamAccountName);

                                if (user != null)
                                {
                                    var userInfoUrl = "";
                                    try
                                    {
                                        var userEmail = user.EmailAddress;
                                        // Needs null check to make sure user account is created.
                                        if (!String.IsNullOrEmpty(userEmail))
                                        {
                                            // Check if user account exist in Site collection.
                                            if (spUsers.Cast<SPUser>().FirstOrDefault(u => String.Equals(u.Email, userEmail, StringComparison.CurrentCultureIgnoreCase)) != null)
                                            {
                                                userInfoUrl = String.Format("{0}/_layouts/listform.aspx?PageType=4&ListId={1}&ID={2}", siteUrl, userListId, spUsers.GetByEmail(userEmail).ID);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.ToLog(ex);
                                        userInfoUrl = "";
                                        _errors += ex.Message + " " + user.Name + " " + Environment.NewLine;
                                    }
                                    finally
                                    {
                                        // Running in finally, the node is added even if the link
                                        // lookup threw, then with no link and no target. The
                                        // display name falls back to Name when empty.
                                        CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, user.SamAccountName, String.IsNullOrEmpty(user.DisplayName) ? user.Name : user.DisplayName, userInfoUrl), siteUrl + "/_layouts/images/ADGroupMembersWebPart/user.png",
                                                            userInfoUrl,
                                                            DisplayUserDetails, Guid.NewGuid() + ";user;" + user.SamAccountName, DisplayUserDetails, treeNode, userInfoUrl != "" ? "_blank" : "", null);

                                        user.Dispose();
                                    }
                                }
                            }
                            catch (Exception exxx)
                            {
                                // If the lookup fails, the member still gets a node, built from
                                // the original member principal with no link.
                                Logger.ToLog(exxx);
                                _errors += exxx.Message;
                                CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, memberPrincipal.SamAccountName, String.IsNullOrEmpty(memberPrincipal.DisplayName) ? memberPrincipal.Name : memberPrincipal.DisplayName, ""), siteUrl + "/_layouts/images/ADGroupMembersWebPart/user.png",
                                                        "",
                                                        DisplayUserDetails, Guid.NewGuid() + ";user;" + memberPrincipal.SamAccountName, DisplayUserDetails, treeNode, "", null);
                            }
                        }
                        else
                        {
                            CreateNewTreeNode(HttpUtility.HtmlEncode(memberPrincipal.Name), siteUrl + "/_layouts/images/ADGroupMembersWebPart/Domaingroup.png", "", true, Guid.NewGuid() + ";SecurityGroup", true, treeNode, "", null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ToLog(ex);
                    _errors += ex.Message;
                    Logger.ToLogEvent(ex, "Error");
                }
                // Disposed only on the path where the group was found; a missing group adds no
                // children.
                domainGroup.Dispose();
            }
        }

        /// <summary>
        /// Creates a node and appends it under parentTreeNode, or as a root of treeView when the
        /// parent is null, so one of the two must be non-null.
        /// </summary>
        private void CreateNewTreeNode(string name, string imageUrl, string navigateUrl, bool populateOnDemand, string value, bool expand, TreeNode parentTreeNode, string target, TreeView treeView)
        {
            var node = new TreeNode
                {
                    Text = name,
                    ImageUrl = imageUrl,
                    NavigateUrl = navigateUrl,
                    Target = target,
                    PopulateOnDemand = populateOnDemand,
                    Value = value

                };

            // Expand-on-select nodes get TreeNodeSelectAction.Expand as their select action.
            if (expand)
            {
                node.SelectAction = TreeNodeSelectAction.Expand;
            }

            if (parentTreeNode == null)
            {
                treeView.Nodes.Add(node);
            }
            else
            {
                parentTreeNode.ChildNodes.Add(node);
            }
        }

        /// <summary>
        /// Adds enabled users and then security groups from the context's scope as root nodes,
        /// users first. Both are found by query-by-example: a blank principal with one property set
        /// becomes the search filter. Users get no link, while groups are on-demand SecurityGroup
        /// nodes.
        /// </summary>
        private void DisplayGroupsFromOu(PrincipalContext principalContext, TreeView treeView, string ldapQuery)
        {
            var site = SPContext.Current.Site;
            var siteUrl = site.Url;


            //Get users from specific OU
            var userPrincipal = new UserPrincipal(principalContext);
            // Setting Enabled makes the search return only enabled accounts.
            userPrincipal.Enabled = true;
            var principalSearcher = new PrincipalSearcher(userPrincipal);
            var users = principalSearcher.FindAll();
            if (users != null)
            {
                foreach (UserPrincipal user in users)
                {
                    CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, user.SamAccountName, String.IsNullOrEmpty(user.DisplayName) ? user.Name : user.DisplayName, ""),
                                        siteUrl + "/_layouts/images/ADGroupMembersWebPart/user.png",
                                        "",
                                        DisplayUserDetails,
                                        Guid.NewGuid() + ";user;" + user.SamAccountName,
                                        DisplayUserDetails,
                                        null, "", treeView);
                }
            }
            principalSearcher.Dispose();
            userPrincipal.Dispose();


            //Get groups from specific OU
            var groupPrincipal = new GroupPrincipal(principalContext);
            // Limits the search to security groups, so distribution groups are left out.
            groupPrincipal.IsSecurityGroup = true;
            var principalSearcherGroups = new PrincipalSearcher(groupPrincipal);
            var groups = principalSearcherGroups.FindAll();
            if (groups != null)
            {
                foreach (GroupPrincipal group in groups)
                {
                    CreateNewTreeNode(HttpUtility.HtmlEncode(group.Name), siteUrl + "/_layouts/images/ADGroupMembersWebPart/Domaingroup.png",
                                        "",
                                        true,
                                        Guid.NewGuid() + ";SecurityGroup", true, null, "", treeView);
                }
            }
            principalSearcherGroups.Dispose();
            groupPrincipal.Dispose();
        }

        /// <summary>
        /// Adds the direct members of a directory group under treeNode using a new impersonated
        /// context built from ldapQuery without a container, so the group lookup isn't limited to
        /// Ou. Users get presence text but no link, and other members become on-demand
        /// SecurityGroup nodes.
        /// </summary>
        private void GetGroupMembersFromSpecificOu(string groupName, TreeNode treeNode, string siteUrl, string ldapQuery)
        {
            using (HostingEnvironment.Impersonate())
            using (var principalContext = new PrincipalContext(ContextType.Domain, ldapQuery))
            {
                var domainGroup = GroupPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, groupName);

                if (domainGroup != null)
                {
                    var memberPrincipals = domainGroup.GetMembers(false);
                    foreach (var memberPrincipal in memberPrincipals)
                    {
                        if (memberPrincipal.StructuralObjectClass.ToLower() == "user")
                        {
                            var user = UserPrincipal.FindByIdentity(principalContext, memberPrincipal.SamAccountName);
                            if (user != null)
                            {
                                // The Value takes the member's SamAccountName, which the details
                                // branch of the populate handler later looks up.
                                CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, user.SamAccountName, String.IsNullOrEmpty(user.DisplayName) ? user.Name : user.DisplayName, ""),
                                                    siteUrl + "/_layouts/images/ADGroupMembersWebPart/user.png", "",
                                                    DisplayUserDetails, Guid.NewGuid() + ";user;" + memberPrincipal.SamAccountName, DisplayUserDetails,
                                                    treeNode, "", null);

                                user.Dispose();
                            }

                        }
                        else
                        {
                            CreateNewTreeNode(HttpUtility.HtmlEncode(memberPrincipal.Name), siteUrl + "/_layouts/images/ADGroupMembersWebPart/Domaingroup.png",
                                                "",
                                                true, Guid.NewGuid() + ";SecurityGroup", true, treeNode, "", null);
                        }
                    }
                    domainGroup.Dispose();
                }
            }
        }
        #endregion

        #region "Event Handlers"

        /// <summary>
        /// Runs on the postback from the Collapse All button. Page_Load doesn't rebuild the tree on
        /// postbacks, so this acts on the nodes the tree already holds.
        /// </summary>
        protected void groupMembersButtonCollapseAll_OnClick(object sender, EventArgs e)
        {
            TreeView1.CollapseAll();
        }

        /// <summary>
        /// Runs on the postback from the Expand All button and acts on the nodes the tree already
        /// holds.
        /// </summary>
        protected void groupMembersButtonExpandAll_OnClick(object sender, EventArgs e)
        {
            TreeView1.ExpandAll();
        }

        #endregion

        /// <summary>
        /// Called by SharePoint when the user requests the Shared Web Part
        /// tool pane.
        /// </summary>
        EditorPartCollection IWebEditable.CreateEditorParts()
        {

            // Returns one editor, SkupineEditor, as the only part in the shared tool pane.
            List<EditorPart> editors = new List<EditorPart>();
            SkupineEditor editor = new SkupineEditor();
            
            // The editor's ID must be set and must be prepended by the 
            // runtime ID of the selected (shared) Web Part to ensure 
            // that ASP.NET can correctly manage state or other issues.
            editor.ID = this.ID + "_editorPart";

            // Add a reference to the editor into the editors list.
            editors.Add(editor);

            return new EditorPartCollection(editors);
            
        }

        // Required for the custom tool pane integration for Web Parts.
        object IWebEditable.WebBrowsableObject
        {
            // Returning the part itself makes the editor read and write this part's shared
            // properties.
            get
            {
                return this;
            }

        }
    }
}
