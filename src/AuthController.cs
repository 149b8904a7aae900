/*
 * Exposes HTTP endpoints for LDAP directory work: signing a user in, looking up a user by domain
 * and name or by email, and searching users, groups, group members, service principal names and
 * servers. Each action that does work creates a new AuthHandler and passes it the route values or
 * the posted LDAPSearchRequest. It then maps the result to 200 with the response, or to 404 when
 * the handler reports nothing found.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using ApiMsg;
using GALLANIX.WebHandler.Auth;

namespace GALLANIX.WebServer.Controllers
{
    public class AuthController : CVControllerBase
    {
        /// <summary>
        /// The service provider is only forwarded to CVControllerBase; nothing in this class reads
        /// it directly.
        /// </summary>
        public AuthController(IServiceProvider provider):base(provider)
        {

        }
        [HttpPost("cvauth/ldap")]
        public IActionResult AuthAdUser([FromBody] AuthRequest request)
        {
            AuthResponse result;
            // AuthLDAPUser reports success through its return value; on false the out result is
            // dropped and the caller gets 404 with no body.
            if (new AuthHandler().AuthLDAPUser(request, out result))
                return Ok(result);
            return NotFound();
        }
        [HttpGet("cvauth/ldap/user/{domain}/{username}")]
        public IActionResult GetAdUserInfo(string domain, string username)
        {
            UserInfoResponse result = new AuthHandler().GetLDAPUserInfo(username, domain);
            // Both checks must pass, since a response can have the flag set while info is still
            // null; either gap yields 404 that still carries the response body, unlike the sign-in
            // route.
            if (result.isinfoSet && result.info != null)
            {
                return Ok(result);
            }
            else
            {
                return NotFound(result);
            }
        }
        [HttpGet("cvauth/ldap/email/{email}")]
        public IActionResult GetEmailUserInfo(string email)
        {
            UserInfoResponse result = new AuthHandler().GetEmailUserInfo(email);
            if (result.isinfoSet && result.info != null)
            {
                return Ok(result);
            }
            else
            {
                return NotFound(result);
            }
        }

        [HttpGet("cvauth/ldap/{domain}/groupusers/{group}")]
        public IActionResult GetUsersInGroup(string domain, string group)
        {
            
            return NotFound();
        }

        [HttpGet("cvauth/ldap/{domain}/users")]
        public IActionResult GetAllUsersInDomain(string domain)
        {
            return NotFound();
        }
        [HttpGet("cvauth/ldap/{domain}/groups")]
        public IActionResult GetAllGroupsInDomain(string domain)
        {
            return NotFound();
        }

        [HttpPost("cvauth/ldap/search/users")]
        public IActionResult SearchForAllUsers([FromBody] LDAPSearchRequest request)
        {
            // The result goes back with 200 even if it holds no users; only the member and
            // single-lookup routes test for an empty or missing result.
            LDAPUserSearchResponse users = new AuthHandler().SearchUsers(request);
            return Ok(users);
        }

        [HttpPost("cvauth/ldap/search/groups")]
        public IActionResult SearchForAllGroups([FromBody] LDAPSearchRequest request)
        {
            
            LDAPGroupSearchResponse groups = new AuthHandler().SearchGroups(request);
            return Ok(groups);
        }

        [HttpPost("cvauth/ldap/search/group/{groupname}")]
        public IActionResult SearchForGroup([FromBody] LDAPSearchRequest request, string groupname)
        {
            
            LDAPGroupSearchResponse group = new AuthHandler().SearchForGroup(request, groupname);
            // Only a null response maps to 404; a non-null group response is returned with 200
            // whatever it contains.
            if (group == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(group);
            }
        }

        [HttpPost("cvauth/ldap/search/members/{groupname}")]
        public IActionResult SearchGroupMembers([FromBody] LDAPSearchRequest request, string groupname)
        {
            LDAPUserSearchResponse members = new AuthHandler().GetUsersForGroup(request, groupname);
            // The checks run left to right, so a null response or null list is caught before Count
            // is read; an empty member list is answered like a missing group, with 404.
            if (members == null || !members.isuserListSet || members.userList == null || members.userList.Count == 0)
            {
                return NotFound();
            }
            else
            {
                return Ok(members);
            }
        }
        [HttpPost("cvauth/ldap/filter/users")]
        public IActionResult SearchFilteredUsers([FromBody] LDAPSearchRequest request)
        {

            // This makes the same handler call as the search/users route, so both routes answer
            // the same request body alike.
            LDAPUserSearchResponse users = new AuthHandler().SearchUsers(request);
            return Ok(users);
        }

        [HttpPost("cvauth/ldap/filter/groups")]
        public IActionResult SearchFilteredGroups([FromBody] LDAPSearchRequest request)
        {

            LDAPGroupSearchResponse groups = new AuthHandler().SearchGroups(request);
            return Ok(groups);
        }
        [HttpPost("cvauth/ldap/search/spn")]
        public IActionResult SearchSPN([FromBody] LDAPSearchRequest request)
        {

            // Like the other search routes, the handler's result is sent with 200 without being
            // inspected.
            SPNResponse spns = new AuthHandler().SearchSPN(request);
            return Ok(spns);
        }

        [HttpPost("cvauth/ldap/search/servers")]
        public IActionResult SearchServers([FromBody] LDAPSearchRequest request)
        {

            LDAPServerResponse servers = new AuthHandler().GetServerList(request);
            return Ok(servers);
        }
        [HttpPost("cvauth/ldap/search/user/{username}")]
        public IActionResult SearchUser([FromBody] LDAPSearchRequest request, string userName)
        {
            // SearchUser takes the user name first and the request second, the reverse of
            // SearchForGroup and GetUsersForGroup.
            UserInfoResponse user = new AuthHandler().SearchUser(userName, request);
            // Unlike GetAdUserInfo, isinfoSet is not consulted here; a null response or null info
            // gives 404 with no body.
            if (user == null || user.info == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(user);
            }
        }
    }
}
