using System;
using RalriRix.Models;
using Xunit;

namespace RalriRix.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void NormalizeContactValueKeepsTenDigits()
        {
            TestEnvironment.Init();
            Assert.Equal("5551234567", Utilities.NormalizeContactValue("+1 (555) 123-4567"));
        }
    }
}
