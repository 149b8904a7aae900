/*
 * Runs directory lookups and maps the results to ApiMsg types. Each public method builds an LDAP
 * filter and passes it through Users or Names, which both call Find. Find binds as the request's
 * username, or as the configured account when there is none, and searches the subtree of the
 * domain. It returns null on any directory error, so null means failure to callers, while an empty
 * list means no matches. Login is two passes: first find the user's DN with the configured
 * account, then search again bound as that DN with the supplied password.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using ApiMsg;

namespace GALLANIX.WebHandler.Auth
{
    public class AuthHandler
    {
        /// <summary>
        /// Returns true only when the user exists, a password was given and the bind as the found
        /// DN succeeds. The response is filled with the lookup result even when the method returns
        /// false.
        /// </summary>
        public bool AuthLDAPUser(AuthRequest request, out AuthResponse response)
        {
            response = new AuthResponse { info = GetLDAPUserInfo(request.username, request.domain).info };
            // An empty password would bind unauthenticated.
            var login = new LDAPSearchRequest { domain = request.domain, username = response.info?.dn, password = request.password };
            // The null check must come first: with no info the login username is null, and Find
            // would then fall back to the configured account and succeed without checking the
            // password.
            return response.info != null && !string.IsNullOrEmpty(request.password) && Users(login, "sAMAccountName", request.username) != null;
        }

        /// <summary>
        /// The request carries no username, so this lookup binds with LDAP_USER and LDAP_PASSWORD.
        /// </summary>
        public UserInfoResponse GetLDAPUserInfo(string username, string domain) => SearchUser(username, new LDAPSearchRequest { domain = domain });

        public UserInfoResponse GetEmailUserInfo(string email) =>
            new UserInfoResponse { info = Users(new LDAPSearchRequest { domain = email.Split('@').Last() }, "mail", email)?.FirstOrDefault() };

        public UserInfoResponse SearchUser(string userName, LDAPSearchRequest request) =>
            new UserInfoResponse { info = Users(request, "sAMAccountName", userName)?.FirstOrDefault() };

        public LDAPUserSearchResponse SearchUsers(LDAPSearchRequest request) =>
            new LDAPUserSearchResponse { userList = Users(request, "sAMAccountName", request.filter) };

        /// <summary>
        /// A directory error gives a response whose groupList is null, not a null response.
        /// </summary>
        public LDAPGroupSearchResponse SearchGroups(LDAPSearchRequest request) => SearchForGroup(request, request.filter) ?? new LDAPGroupSearchResponse();

        public LDAPGroupSearchResponse SearchForGroup(LDAPSearchRequest request, string groupname)
        {
            var groups = Names(request, $"(&(objectClass=group)(cn={groupname}))", "cn");
            return groups == null ? null : new LDAPGroupSearchResponse { groupList = groups };
        }

        public LDAPUserSearchResponse GetUsersForGroup(LDAPSearchRequest request, string groupname)
        {
            // Only the first matching group is used, and its DN is matched against each user's
            // memberOf.
            var group = Find(request, $"(&(objectClass=group)(cn={groupname}))")?.FirstOrDefault();
            var members = group == null ? null : Users(request, "memberOf", group.DistinguishedName);
            return members == null ? null : new LDAPUserSearchResponse { userList = members };
        }

        public SPNResponse SearchSPN(LDAPSearchRequest request) =>
            new SPNResponse { spnList = Names(request, $"(servicePrincipalName={request.filter})", "servicePrincipalName") };

        public LDAPServerResponse GetServerList(LDAPSearchRequest request) =>
            new LDAPServerResponse { serverList = Names(request, $"(&(objectClass=computer)(dNSHostName={request.filter}))", "dNSHostName") };

        /// <summary>
        /// Computer accounts also have the user object class, so they are excluded explicitly.
        /// </summary>
        private static List<UserInfo> Users(LDAPSearchRequest request, string attribute, string value) =>
            Find(request, $"(&(objectClass=user)(!(objectClass=computer))({attribute}={value}))")?.Select(entry => new UserInfo
            {
                username = entry.Attributes["sAMAccountName"]?[0] as string,
                displayName = entry.Attributes["displayName"]?[0] as string,
                email = entry.Attributes["mail"]?[0] as string,
                dn = entry.DistinguishedName
            }).ToList();

        /// <summary>
        /// Multi-valued attributes are flattened, so an entry with two SPNs adds both to the list.
        /// </summary>
        private static List<string> Names(LDAPSearchRequest request, string filter, string attribute) =>
            Find(request, filter)?.SelectMany(entry => (string[])entry.Attributes[attribute].GetValues(typeof(string))).ToList();

        /// <summary>
        /// Searches LDAP_SERVER, else the domain, as the request's login, else LDAP_USER, else anonymous.
        /// </summary>
        private static List<SearchResultEntry> Find(AuthRequest request, string filter)
        {
            var login = string.IsNullOrEmpty(request.username)
                ? new NetworkCredential(Environment.GetEnvironmentVariable("LDAP_USER"), Environment.GetEnvironmentVariable("LDAP_PASSWORD"))
                : new NetworkCredential(request.username, request.password);
            try
            {
                using var connection = new LdapConnection(Environment.GetEnvironmentVariable("LDAP_SERVER") ?? request.domain) { AuthType = AuthType.Basic };
                // The protocol version is set before Bind so that the bind uses LDAP v3.
                connection.SessionOptions.ProtocolVersion = 3;
                connection.Bind(login);
                // A domain such as corp.test becomes the base DN DC=corp,DC=test.
                var search = new SearchRequest("DC=" + request.domain.Replace(".", ",DC="), filter, SearchScope.Subtree);
                return ((SearchResponse)connection.SendRequest(search)).Entries.Cast<SearchResultEntry>().ToList();
            }
            catch (DirectoryException)
            {
                // A failed bind, such as a wrong password, and a failed search both end here,
                // since LdapException derives from DirectoryException.
                return null;
            }
        }
    }
}
