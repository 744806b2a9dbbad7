/*
 * Checks JwtClaims.Parse against tokens built locally: a base64url header, a payload, and a dummy
 * signature segment. Also checks LocalCallbackListener.ParseQuery against a query string that uses
 * percent and plus encoding.
 */
using System.Text;
using EveDealer.Core.Esi.Auth;

namespace EveDealer.Core.Tests;

public class AuthRulesTests
{
    /// <summary>
    /// JWT segments use base64url, so padding is stripped and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Jwt(string payload) => $"{B64("{\"alg\":\"HS256\"}")}.{B64(payload)}.c2ln";

    [Fact]
    public void JwtClaimsReadTheCharacterScopesAndExpiry()
    {
        var claims = JwtClaims.Parse(Jwt("{\"sub\":\"CHARACTER:EVE:2112000001\",\"name\":\"测试飞行员\",\"scp\":[\"a.v1\",\"b.v1\"],\"exp\":1900000000}"));

        Assert.NotNull(claims);
        Assert.Equal(2112000001, claims.CharacterId);
        Assert.Equal("测试飞行员", claims.CharacterName);
        Assert.Equal(["a.v1", "b.v1"], claims.Scopes);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1900000000), claims.ExpiresUtc);

        // A single string in scp still gives a one-element scope list.
        Assert.Equal(["only.v1"], JwtClaims.Parse(Jwt("{\"sub\":\"CHARACTER:EVE:1\",\"scp\":\"only.v1\"}"))!.Scopes);
        Assert.Null(JwtClaims.Parse("opaque-token"));
        // The middle segment is not valid base64url, so Parse returns null instead of throwing.
        Assert.Null(JwtClaims.Parse("a.%%%.c"));
    }

    [Fact]
    public void CallbackQueryIsDecoded()
    {
        var q = LocalCallbackListener.ParseQuery("?code=ab%2Fc&state=x+y&flag");

        Assert.Equal("ab/c", q["code"]);
        Assert.Equal("x y", q["state"]);
        // A key with no '=' maps to an empty string.
        Assert.Equal(string.Empty, q["flag"]);
        Assert.Empty(LocalCallbackListener.ParseQuery(""));
    }
}
