using System;
using RalriRix.Views;
using Xunit;

namespace RalriRix.Tests
{
    public class AuthResultTests
    {
        [Theory]
        // The token is taken as sent, expires_in unescaped; other keys are ignored.
        [InlineData("https://www.facebook.com/connect/login_success.html#access_token=EAA%2Bx&expires_in=51%2B84&state=s", "EAA%2Bx", "51+84")]
        // A refused login comes back with an error query and no token.
        [InlineData("https://www.facebook.com/connect/login_success.html?error=access_denied&error_reason=user_denied#_=_", null, null)]
        public void FacebookAuthResultReadsTheFragment(string redirect, string accessToken, string expiresIn)
        {
            FacebookAuthResult result = new FacebookAuthResult(new Uri(redirect));
            Assert.Equal(accessToken, result.AccessToken);
            Assert.Equal(expiresIn, result.ExpiresIn);
        }

        [Theory]
        // The code is taken as sent; other keys are ignored.
        [InlineData("https://login.live.com/oauth20_desktop.srf?code=M%2B1&lc=1033", "M%2B1", null, null)]
        // Only the error description is unescaped.
        [InlineData("https://login.live.com/oauth20_desktop.srf?error=access%2Bdenied&error_description=The%20user%20denied", null, "access%2Bdenied", "The user denied")]
        public void LiveAuthResultReadsTheQuery(string redirect, string code, string error, string description)
        {
            LiveAuthResult result = new LiveAuthResult(new Uri(redirect));
            Assert.Equal(code, result.AuthorizeCode);
            Assert.Equal(error, result.ErrorCode);
            Assert.Equal(description, result.ErrorDescription);
        }
    }
}
