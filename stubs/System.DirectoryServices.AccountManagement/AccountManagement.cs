// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks: only the members the web
// part uses, doing the directory work over LDAP through System.DirectoryServices.
namespace System.DirectoryServices.AccountManagement
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public enum ContextType
    {
        Domain = 1
    }

    public enum IdentityType
    {
        SamAccountName = 0
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
            : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name)
            : this(contextType, name, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string container)
        {
            Server = string.IsNullOrEmpty(name) ? Environment.GetEnvironmentVariable("USERDNSDOMAIN") : name;
            if (string.IsNullOrEmpty(container))
            {
                using (var rootDse = new DirectorySearcher(Entry(""), "(objectClass=*)", new[] { "namingContexts" }, SearchScope.Base))
                {
                    container = (string)rootDse.FindOne().Properties["namingContexts"][0];
                }
            }
            Container = container;
        }

        internal string Server { get; private set; }
        internal string Container { get; private set; }

        internal DirectoryEntry Entry(string dn)
        {
            // This binds anonymously, with no credentials and AuthenticationTypes.None, whereas a
            // real domain context binds as the current user.
            return new DirectoryEntry("LDAP://" + Server + (dn == "" ? "" : "/" + dn), null, null, AuthenticationTypes.None);
        }

        internal IEnumerable<Principal> Search(string filter)
        {
            using (var searcher = new DirectorySearcher(Entry(Container), filter))
            {
                return searcher.FindAll().Cast<SearchResult>().Select(r => Principal.Create(this, r.GetDirectoryEntry())).ToList();
            }
        }

        public void Dispose()
        {
        }
    }

    public class Principal : IDisposable
    {
        private DirectoryEntry _entry;

        internal Principal(PrincipalContext context, string objectClass)
        {
            Context = context;
            StructuralObjectClass = objectClass;
        }

        internal PrincipalContext Context { get; private set; }

        public string StructuralObjectClass { get; private set; }
        public string Name { get { return Read("cn"); } }
        public string DisplayName { get { return Read("displayName"); } }
        public string SamAccountName { get { return Read("sAMAccountName"); } }

        internal static Principal Create(PrincipalContext context, DirectoryEntry entry)
        {
            var principal = entry.Properties["objectClass"].Contains("group") ? (Principal)new GroupPrincipal(context) : new UserPrincipal(context);
            principal._entry = entry;
            return principal;
        }

        // Finds one principal of this class whose attributes match value, under the context's container.
        internal static T Find<T>(PrincipalContext context, string objectClass, string attributes, string value) where T : Principal
        {
            var match = string.Concat(attributes.Split(',').Select(a => "(" + a + "=" + value + ")"));
            // When several entries match, this stub returns the first one, whereas the real
            // FindByIdentity throws MultipleMatchesException.
            return (T)context.Search("(&(objectClass=" + objectClass + ")(|" + match + "))").FirstOrDefault();
        }

        internal static string SamAccountNameOf(string identity)
        {
            return identity.Substring(identity.IndexOf('\\') + 1);
        }

        internal string Read(string attribute)
        {
            return _entry == null ? null : (string)_entry.Properties[attribute].Value;
        }

        internal virtual string Filter()
        {
            return "(objectClass=" + StructuralObjectClass + ")";
        }

        public object GetUnderlyingObject()
        {
            return _entry;
        }

        public void Dispose()
        {
            if (_entry != null)
            {
                _entry.Dispose();
            }
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context)
            : base(context, "user")
        {
        }

        /// <summary>
        /// Here Enabled is only a search filter and reads null on a user that was found, whereas
        /// the real property gives the account's state.
        /// </summary>
        public bool? Enabled { get; set; }
        public string EmailAddress { get { return Read("mail"); } }
        public string UserPrincipalName { get { return Read("userPrincipalName"); } }
        public string VoiceTelephoneNumber { get { return Read("telephoneNumber"); } }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Find<UserPrincipal>(context, "user", "sAMAccountName", SamAccountNameOf(identityValue));
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return Find<UserPrincipal>(context, "user", "sAMAccountName,userPrincipalName,entryDN,cn", identityValue);
        }

        internal override string Filter()
        {
            // Bit 2 of userAccountControl marks a disabled account.
            var disabled = "(userAccountControl:1.2.840.113556.1.4.803:=2)";
            return Enabled == null ? base.Filter() : "(&" + base.Filter() + (Enabled.Value ? "(!" + disabled + ")" : disabled) + ")";
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context)
            : base(context, "group")
        {
        }

        /// <summary>
        /// As with Enabled, this is only a filter here and reads null on a group that was found.
        /// </summary>
        public bool? IsSecurityGroup { get; set; }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Find<GroupPrincipal>(context, "group", "sAMAccountName", SamAccountNameOf(identityValue));
        }

        /// <summary>The direct members, wherever they stand in the directory.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            var entry = (DirectoryEntry)GetUnderlyingObject();
            // The recursive argument is ignored, so nested groups come back as groups. With true,
            // the real method returns the members of nested groups instead.
            return new PrincipalSearchResult<Principal>(entry.Properties["member"].Cast<string>().Select(dn => Create(Context, Context.Entry(dn))));
        }

        internal override string Filter()
        {
            // The security bit of groupType is 0x80000000.
            var security = "(groupType:1.2.840.113556.1.4.803:=2147483648)";
            return IsSecurityGroup == null ? base.Filter() : "(&" + base.Filter() + (IsSecurityGroup.Value ? security : "(!" + security + ")") + ")";
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal _queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        public PrincipalSearchResult<Principal> FindAll()
        {
            return new PrincipalSearchResult<Principal>(_queryFilter.Context.Search(_queryFilter.Filter()));
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>
    {
        private readonly List<T> _results;

        internal PrincipalSearchResult(IEnumerable<T> results)
        {
            _results = results.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
