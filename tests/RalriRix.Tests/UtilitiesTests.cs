using System;
using RalriRix.Models;
using Xunit;

namespace RalriRix.Tests
{
    public class UtilitiesTests
    {
        public UtilitiesTests()
        {
            // Emails are checked against AppInfo's hosts.
            TestEnvironment.Init();
        }

        [Theory]
        [InlineData("+1 (212) 555-1234", "2125551234")]      // digits only, the leading 1 cut
        [InlineData(" (206) 555-0100 ", "2065550100")]       // ten digits kept
        [InlineData("(1)", "(1)")]                           // not a viable number: left as is
        [InlineData("Bob@Example.COM", "Bob@example.com")]   // the domain lower-cased
        [InlineData("Bob@MESSAGING-SERVICE.example", "Bob")] // the service's own host: the local part
        [InlineData("x@Othermessaging-service.example", "x@othermessaging-service.example")] // a host that only ends alike
        [InlineData(" Alice ", "alice")]                     // other values lower-cased
        public void NormalizeContactValue(string value, string expected)
        {
            Assert.Equal(expected, Utilities.NormalizeContactValue(value));
        }

        [Theory]
        [InlineData("(206) 555-0100", true)]  // a number of a region
        [InlineData("5551234567", false)]     // a number of no region
        [InlineData("(1)", false)]            // not a viable number
        [InlineData("Bob@Example.com", true)] // an email
        [InlineData("bob@example", false)]    // not an email address
        [InlineData("alice", true)]           // other text
        [InlineData("   ", false)]            // blank
        public void IsValid(string value, bool expected)
        {
            Assert.Equal(expected, Utilities.IsValid(value));
        }

        [Theory]
        [InlineData("(212) 555-1234", true)]         // brackets, dashes and spaces removed
        [InlineData("212a", false)]
        public void IsNumber(string value, bool expected)
        {
            Assert.Equal(expected, Utilities.IsNumber(value));
        }

        [Theory]
        [InlineData("2125551234", "(212) 555-1234")]
        [InlineData("alice", "alice")]
        public void FormatContactValueForDisplay(string value, string expected)
        {
            Assert.Equal(expected, Utilities.FormatContactValueForDisplay(value));
        }
    }
}
