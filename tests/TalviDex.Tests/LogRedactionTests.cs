using TalviDex.Diagnostics;

namespace TalviDex.Tests;

public sealed class LogRedactionTests
{
    [Fact]
    public void An_authorization_header_loses_its_token_as_well_as_its_scheme()
    {
        // The scheme goes along with the token, so "Bearer" is never left behind in the log line.
        Assert.Equal("request failed Authorization=<redacted> status=401",
            LogRedaction.Redact("request failed Authorization: Bearer abc123 status=401"));
    }
}
