using System.Net;
using System.Text;
using TaldaTo;
using TaldaTo.ReviewMode;

namespace TaldaTo.Tests;

/// <summary>
/// Disposal deletes the per-test draft directory.
/// </summary>
public sealed class ReviewModeTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own draft directory.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "taldato-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// Each call creates a new service and session over the same directory. A second Start
    /// therefore loads what the first one saved.
    /// </summary>
    private (ReviewModeSession Session, ReviewModeService Service) Start(FakeTransport? transport = null, FakeHost? host = null)
    {
        var service = new ReviewModeService(transport ?? new FakeTransport(), null);
        var session = new ReviewModeSession();
        var config = new ReviewModeConfiguration("Markdly", "markdly", () => "stable", "1.2.3") { DraftDirectory = dir };
        session.Start(service, config, new FakeContext(), host ?? new FakeHost());
        return (session, service);
    }

    /// <summary>
    /// Title has surrounding spaces to show that trimming happens on the wire. Pin X is 12.0 to
    /// show it is written as 12.
    /// </summary>
    private static ReviewSubmission Submission(IReadOnlyList<ReviewAttachment>? attachments = null) => new()
    {
        Body = "The save button does nothing",
        Title = "  Save  ",
        Kind = ReviewKind.Idea,
        Lane = ReviewLane.Submitted,
        App = "markdly",
        Version = "1.2.3",
        Channel = "stable",
        System = "Debian GNU/Linux 12",
        Pins = [new ReviewPinPayload(1, 12.0, 3.5, "here")],
        Attachments = attachments ?? [],
    };

    [Fact]
    public async Task DraftIsSavedAfterTheDelayAndRestoredOnlyForItsAccount()
    {
        var (first, firstService) = Start();
        // The account is set before typing, so the saved draft is tagged with acct-a.
        firstService.AccountDidChange("acct-a");
        first.SetText("The save button does nothing");
        // Waits past the debounce delay with a margin, so the save has been written to disk.
        await Task.Delay(ReviewModeSession.SaveDelay + TimeSpan.FromMilliseconds(700));

        var (second, secondService) = Start();
        // The draft loads before any account is known and keeps the account it was saved under.
        Assert.Equal("The save button does nothing", second.Draft.Text);
        Assert.Equal("acct-a", second.Draft.AccountId);
        secondService.AccountDidChange("acct-a");
        Assert.Equal("The save button does nothing", second.Draft.Text);

        // A different account clears the draft. The next line shows the stored copy is gone too.
        secondService.AccountDidChange("acct-b");
        Assert.Equal("", second.Draft.Text);
        Assert.Equal("", Start().Session.Draft.Text);
    }

    [Fact]
    public async Task SignOutClearsTheDraft()
    {
        var (session, service) = Start();
        service.AccountDidChange("acct-a");
        session.SetText("draft");
        // FlushSave writes at once instead of waiting out the delay, so sign-out has a stored
        // draft to clear.
        session.FlushSave();
        service.AccountDidChange(null);
        Assert.True(session.Draft.IsEmpty);
        Assert.True(Start().Session.Draft.IsEmpty);
    }

    [Fact]
    public async Task PinsAreDroppedInOrderAndNumberedForTheWire()
    {
        var host = new FakeHost();
        var (session, service) = Start(host: host);
        service.AccountDidChange("acct-a");
        // The eligibility check must finish before the control shows.
        await service.WaitForCheckAsync();
        Assert.True(session.ShowsControl);

        session.OpenFromButton(host.WindowId);
        session.StartPinMode();
        Assert.Equal(host.WindowId, session.PinningWindowId);
        session.DropPin(10, 20);
        // Coordinates are rounded: 30.4 becomes 30 and 40.6 becomes 41, as checked below.
        session.DropPin(30.4, 40.6);
        session.SetPinText(session.Draft.Pins[1].Id, "this one");
        session.EndPinMode();

        var pins = session.Draft.PayloadPins;
        // Pins are numbered from 1 in the order they were dropped.
        Assert.Equal([1, 2], pins.Select(p => p.Number));
        Assert.Equal((30.0, 41.0, "this one"), (pins[1].X, pins[1].Y, pins[1].Text));
        // Role comes from FakeHost.Describe.
        Assert.Equal("Button", pins[0].Role);
        // Ending pin mode returns to the popover on the window it was opened from.
        Assert.Equal(ReviewPresentation.Popover(host.WindowId), session.Presentation);
        // Only pins with text add a line, prefixed with their number. Pin 1 has no text, so only
        // "2. this one" appears.
        Assert.Equal("2. this one", session.Draft.BodyForSending);
    }

    [Fact]
    public void RequestCarriesEveryFieldInWireForm()
    {
        var attachment = new ReviewAttachment("window.png", "image/png", [1, 2, 3]);
        var fields = ReviewRequestBuilder.Fields(Submission([attachment])).ToDictionary(f => f.Key, f => f.Value);

        Assert.Equal("Save", fields["title"]);
        Assert.Equal("idea", fields["kind"]);
        // The lane is sent under the key "destination".
        Assert.Equal("submitted", fields["destination"]);
        // The submission here sets no platform; the builder fills it in.
        Assert.Equal("linux", fields["platform"]);
        // Pin keys are written in this fixed order, and 12.0 appears as 12.
        Assert.Equal("""[{"number":1,"text":"here","x":12,"y":3.5}]""", fields["pins"]);
        // "B" is the multipart boundary. The body must end with the closing delimiter "--B--" and
        // CRLF.
        var body = Encoding.UTF8.GetString(ReviewRequestBuilder.Body(Submission([attachment]), "B"));
        Assert.Contains("name=\"attachment\"; filename=\"window.png\"", body);
        Assert.EndsWith("--B--\r\n", body);
    }

    [Fact]
    public void AttachmentLimitsRefuseBeforeSending()
    {
        // Seven attachments exceed the count limit, and Validate throws before any send.
        var seven = Enumerable.Range(0, 7).Select(i => new ReviewAttachment($"p{i}.png", "image/png", [1])).ToList();
        var tooMany = Assert.Throws<ReviewModeError>(() => ReviewRequestBuilder.Validate(Submission(seven)));
        Assert.Equal(ReviewModeLimit.TooManyAttachments, tooMany.LimitHit);

        // One byte over MaxAttachmentBytes. The error names the file.
        var big = new ReviewAttachment("big.png", "image/png", new byte[ReviewModeLimit.MaxAttachmentBytes + 1]);
        var tooLarge = Assert.Throws<ReviewModeError>(() => ReviewRequestBuilder.Validate(Submission([big])));
        Assert.Equal(ReviewModeLimit.AttachmentTooLarge("big.png"), tooLarge.LimitHit);
    }

    [Fact]
    public async Task UnsentFailureIsRetriedOnceOnAFreshConnection()
    {
        var transport = new FakeTransport();
        // This failure happened before the body was fully sent, so one retry is allowed.
        transport.Sends.Enqueue(_ => throw new ReviewTransportFailure(ReviewTransportFailureCode.ConnectionLost, bodyFullySent: false));
        transport.Sends.Enqueue(_ => new ReviewHttpResult(200, """{"id":"r1","number":7,"url":"https://host/7","attached":0}"""));
        var (_, service) = Start(transport);
        service.AccountDidChange("acct-a");

        var filed = await service.SubmitAsync(Submission());

        Assert.Equal(7, filed.Number);
        // The first attempt reuses the connection; the retry asks for a fresh one.
        Assert.Equal([false, true], transport.FreshFlags);
    }

    [Fact]
    public async Task FailureAfterTheBodyWasSentIsNotRetried()
    {
        var transport = new FakeTransport();
        // The whole body was sent, so a retry could file the review twice. The error surfaces as
        // Offline after one attempt.
        transport.Sends.Enqueue(_ => throw new ReviewTransportFailure(ReviewTransportFailureCode.ConnectionLost, bodyFullySent: true));
        var (_, service) = Start(transport);
        service.AccountDidChange("acct-a");

        var error = await Assert.ThrowsAsync<ReviewModeError>(() => service.SubmitAsync(Submission()));

        Assert.Equal(ReviewModeErrorKind.Offline, error.Kind);
        Assert.Single(transport.FreshFlags);
    }

    [Theory]
    [InlineData(401, ReviewModeErrorKind.SessionEnded)]
    [InlineData(403, ReviewModeErrorKind.ReviewModeOff)]
    [InlineData(422, ReviewModeErrorKind.NoProject)]
    [InlineData(429, ReviewModeErrorKind.RateLimited)]
    [InlineData(413, ReviewModeErrorKind.Rejected)]
    [InlineData(503, ReviewModeErrorKind.Server)]
    public async Task ErrorAnswersMapToTheirKind(int status, ReviewModeErrorKind kind)
    {
        var transport = new FakeTransport();
        transport.Sends.Enqueue(_ => new ReviewHttpResult(status, """{"error":"x"}"""));
        var (_, service) = Start(transport);
        service.AccountDidChange("acct-a");
        // The check completes first, so IsEligible reflects the status answer before the submit's
        // error changes it.
        await service.WaitForCheckAsync();

        var error = await Assert.ThrowsAsync<ReviewModeError>(() => service.SubmitAsync(Submission()));

        Assert.Equal(kind, error.Kind);
        // Only 403 turns review mode off for this service. Other errors leave it eligible.
        Assert.Equal(status != 403, service.IsEligible);
        // None of these statuses is retried.
        Assert.Single(transport.FreshFlags);
    }

    [Fact]
    public async Task ManagerRefreshesOnceOn401AndSendsAgain()
    {
        var issued = 0;
        var bearers = new List<string?>();
        // Stands in for the whole service: install-token redeem, token grant, and review items.
        // Anything else gets 404.
        var handler = new Handler(async request =>
        {
            switch (request.RequestUri!.AbsolutePath)
            {
                case "/auth/install-tokens/redeem":
                    return Json(200, """{"code":"c1"}""");
                case "/auth/token":
                    // Each grant issues numbered tokens. Sign-in gets bas-1, and the refresh after
                    // the 401 gets bas-2.
                    issued++;
                    return Json(200, $$$"""{"access_token":"bas-{{{issued}}}","refresh_token":"ref-{{{issued}}}","expires_in":3600,"account":{"taldato_id":"acct-a","email":"a@test"}}""");
                case "/api/review-mode/items":
                    await request.Content!.ReadAsByteArrayAsync();
                    bearers.Add(request.Headers.Authorization?.Parameter);
                    // The first submit is refused with 401 and the second succeeds, which drives
                    // exactly one refresh.
                    return bearers.Count == 1
                        ? Json(401, """{"error":"unauthorized"}""")
                        : Json(200, """{"id":"r2","number":3,"url":"https://host/3","attached":0}""");
                default:
                    return Json(404, "{}");
            }
        });
        // The handler answers every request, so nothing is sent to this address.
        var config = new LanvabexConfig("markdly", "1.2.3", "0.1.0", new Uri("http://127.0.0.1:9/"));
        await using var manager = await TaldaToManager.CreateAsync(config, null, new HttpClient(handler));
        await manager.SignInWithInstallTokenAsync("install-token-1");

        var answer = await new TaldaToReviewTransport(manager).SendAsync(Submission(), false, default);

        Assert.Equal(200, answer.Status);
        Assert.Equal(["bas-1", "bas-2"], bearers);
    }

    private static HttpResponseMessage Json(int status, string body)
        => new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request);
    }

    internal sealed class FakeTransport : IReviewModeTransport
    {
        public Queue<Func<bool, ReviewHttpResult>> Sends { get; } = new();

        public List<bool> FreshFlags { get; } = [];

        public Task<ReviewHttpResult> GetStatusAsync(CancellationToken ct)
            => Task.FromResult(new ReviewHttpResult(200, """{"reviewMode":true,"team":false}"""));

        public Task<ReviewHttpResult> SendAsync(ReviewSubmission submission, bool fresh, CancellationToken ct)
        {
            FreshFlags.Add(fresh);
            return Task.FromResult(Sends.Dequeue()(fresh));
        }
    }

    private sealed class FakeContext : IReviewModeContext
    {
        public bool IsAppCovered => false;

        public event EventHandler? IsAppCoveredChanged;

        public IReadOnlyList<ReviewContextLine> ContextLines(ReviewWindow window) => [];
    }

    internal sealed class FakeHost : IReviewWindowHost
    {
        public Guid WindowId { get; } = Guid.NewGuid();

        public IReviewImageCodec Codec => null!;

        public bool HasWindow(Guid id) => id == WindowId;

        public (double Width, double Height)? WindowSize(Guid id) => (800, 600);

        public ReviewWindow Window(Guid id) => new(id, new object());

        public ReviewWindowSnapshot Snapshot(Guid windowId, IReadOnlyList<ReviewRedaction> redactions)
            => new(ReviewImage.Solid(8, 6, 0, 0, 0), 800, 600);

        public ReviewCaptured Render(ReviewWindowSnapshot snapshot, IReadOnlyList<ReviewPin> pins, ReviewCrops crops)
            => new(snapshot.Image, snapshot.WindowWidth, snapshot.WindowHeight, []);

        public bool BeginPinMode(Guid windowId, IReadOnlyList<ReviewPin> pins) => true;

        public void UpdatePinMode(IReadOnlyList<ReviewPin> pins) { }

        public void FlashPinMode(string message) { }

        public void EndPinMode() { }

        public ReviewPinTarget Describe(double x, double y, Guid windowId, ReviewPinRules rules) => new("Save", "Button");
    }
}
