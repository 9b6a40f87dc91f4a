/*
 * Describes a signed-in user as settable id, account, role names and client type, declared by an
 * interface and implemented by one class.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;

namespace BelraNo.Authorization
{
    public class SignInUserIdentity : ISignInUserIdentity
    {
        public long Id { get; set; }
        public string Account { get; set; }
        public string[] RoleNames { get; set; }
        /// <summary>
        /// Starts as AppAuthorizeAttribute.PolicyName, so an identity built without setting
        /// ClientType still carries that value.
        /// </summary>
        public string ClientType { get; set; } = AppAuthorizeAttribute.PolicyName;
    }
    public interface ISignInUserIdentity
    {
        long Id { get; set; }
        string ClientType { get; set; }
        string Account { get; set; }
        string[] RoleNames { get; set; }
    }
}
