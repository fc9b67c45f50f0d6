/*
 * Finds the first claim of the given type in a JWT and returns its value, or null when none
 * matches.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Recipes;

public static class JwtExtensions
{
    /// <summary>
    ///     get claim value
    /// </summary>
    public static string GetClaimValue(this JwtSecurityToken token, string claimType)
    {
        return token.Claims.FirstOrDefault(claim => claim.Type == claimType)?.Value;
    }
}
