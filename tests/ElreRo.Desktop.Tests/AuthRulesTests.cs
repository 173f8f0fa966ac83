using System.Security.Authentication;
using ElreRo.Desktop.Services.Auth;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>The pure rules of Services/Auth.</summary>
public class AuthRulesTests
{
    [Fact]
    public void Risk_flags_are_independent_and_or_together()
    {
        var clean = new TokenOutcome(TokenLabel.Boundary, LocalTokenState.Removed, ServerState.Confirmed);
        var marker = new TokenOutcome(TokenLabel.Desktop, LocalTokenState.ProtectedByMarker,
            ServerState.Unconfirmed(FailureCategory.None));
        var exposed = new TokenOutcome(TokenLabel.Desktop, LocalTokenState.Unprotected,
            ServerState.NotAttemptedFor(NotAttemptedReason.None));
        var unknown = new TokenOutcome(TokenLabel.Desktop, LocalTokenState.Removed,
            ServerState.NotAttemptedFor(NotAttemptedReason.TokenUnknown));

        Assert.Equal(new TokenFlags(false, false, false), RiskAggregator.Evaluate(clean));
        Assert.Equal(new TokenFlags(true, true, false), RiskAggregator.Evaluate(marker));
        Assert.Equal(new TokenFlags(true, false, true), RiskAggregator.Evaluate(exposed));
        Assert.Equal(new TokenFlags(false, true, false), RiskAggregator.Evaluate(unknown));

        var report = RiskAggregator.Aggregate(new[] { clean, exposed, unknown });
        Assert.Equal(3, report.PerToken.Count);
        Assert.Equal(new TokenFlags(true, true, true), report.Overall);
        Assert.Equal(default, RiskAggregator.Aggregate(Array.Empty<TokenOutcome>()).Overall);
    }

    [Fact]
    public void Transport_failures_classify_cancel_before_deadline_before_tls()
    {
        var tls = new HttpRequestException("x", new AuthenticationException());
        Assert.Equal(TransportFailure.Canceled, TransportClassifier.Classify(tls, true, true));
        Assert.Equal(TransportFailure.Timeout, TransportClassifier.Classify(tls, true, false));
        Assert.Equal(TransportFailure.Tls, TransportClassifier.Classify(tls, false, false));
        Assert.Equal(TransportFailure.Network, TransportClassifier.Classify(new HttpRequestException(), false, false));
    }

    [Theory]
    [InlineData("abcdefghij0123456789", true)]
    [InlineData("abcdefghij012345678", false)]
    [InlineData("abcdefghij-_456789AZ", true)]
    [InlineData("abcdefghij0123456789é", false)]
    [InlineData(null, false)]
    public void Token_contract_checks_length_and_characters(string? token, bool valid)
        => Assert.Equal(valid, TokenContract.IsValid(token));

    [Fact]
    public void Token_contract_upper_bound_is_inclusive()
    {
        Assert.True(TokenContract.IsValid(new string('a', 128)));
        Assert.False(TokenContract.IsValid(new string('a', 129)));
    }
}
