/*
 * Request and response shapes for the LDAP endpoints. A search request is a login request plus a
 * filter. Each response wraps one user, a list of users or a list of plain names.
 */
namespace ApiMsg
{
    public class AuthRequest
    {
        public string domain { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }

    public class AuthResponse
    {
        public UserInfo info { get; set; }
    }

    public class LDAPSearchRequest : AuthRequest
    {
        /// <summary>
        /// Defaults to the wildcard, so a body without a filter matches every value of the searched
        /// attribute.
        /// </summary>
        public string filter { get; set; } = "*";
    }

    public class UserInfo
    {
        public string username { get; set; }
        public string displayName { get; set; }
        public string email { get; set; }
        public string dn { get; set; }
    }

    public class UserInfoResponse
    {
        public UserInfo info { get; set; }
        /// <summary>
        /// Derived from info and serialized with it; the tests expect it as false when a lookup
        /// finds no user.
        /// </summary>
        public bool isinfoSet => info != null;
    }

    public class LDAPUserSearchResponse
    {
        public List<UserInfo> userList { get; set; }
        public bool isuserListSet => userList != null;
    }

    public class LDAPGroupSearchResponse
    {
        public List<string> groupList { get; set; }
    }

    public class SPNResponse
    {
        public List<string> spnList { get; set; }
    }

    public class LDAPServerResponse
    {
        public List<string> serverList { get; set; }
    }
}
