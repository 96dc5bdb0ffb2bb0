/*
 * Unit tests for game matching by process name, the tweak safety policy, game entitlement ids and
 * the licence service's activation. The activation tests send requests either to a local
 * HttpListener on a free loopback port that answers with a JSON refusal, or to a counting handler
 * that shows no request was made. Each licence service gets its own new temporary directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Services;

namespace DorneVik.Tests;

public class ModelsAndLicensingTests
{
    /// <summary>
    /// Matching uses the bare process name, so the ".exe" form finds no profile.
    /// </summary>
    [Fact]
    public void GameKnowledgeMatchesAProcessName()
    {
        var knowledge = new GameKnowledgeService();
        Assert.Equal("Counter-Strike 2", knowledge.Match("cs2")?.Name);
        Assert.Null(knowledge.Match("cs2.exe"));
    }

    [Fact]
    public void GameKnowledgeTellsCallOfDutyTitlesApartByName()
    {
        var knowledge = new GameKnowledgeService();
        // The titles share the process "cod": the name decides, and without one the first profile wins.
        Assert.Equal("Call of Duty: Black Ops 7", knowledge.Match("cod", "Call of Duty HQ - Black Ops 7")?.Name);
        Assert.Equal("Call of Duty: Modern Warfare 4", knowledge.Match("cod")?.Name);
    }

    [Fact]
    public void SafetyPolicyRefusesSecuritySensitiveAndRestartTweaksForProtectedGames()
    {
        // A null result means the tweak is allowed; a non-null one is the refusal.
        var safety = new GameSafetyPolicyService();
        var valorant = new GameKnowledgeService().Match("VALORANT");
        // This id is refused even with no game profile given.
        Assert.NotNull(safety.Validate(Tweak("vbs-hvci-off", restart: false)));
        // A restart tweak is refused only when the protected game's profile is given, and allowed
        // without one.
        Assert.NotNull(safety.Validate(Tweak("some-restart-tweak", restart: true), valorant));
        Assert.Null(safety.Validate(Tweak("some-restart-tweak", restart: true)));
    }

    [Fact]
    public void EntitlementJoinsATitlesNamesAndCoversOnlyThatTitleOrTheWholeFamily()
    {
        string warzone = GameEntitlementIdentity.For(new InstalledGameProfile { GameName = "Call of Duty: Warzone" });
        string blackOps = GameEntitlementIdentity.For(new InstalledGameProfile { GameName = "Call of Duty: Black Ops 7" });
        string family = GameEntitlementIdentity.LegacyCallOfDutyFamilyId;
        // A title's short name yields the same id as its full name.
        Assert.Equal(warzone, GameEntitlementIdentity.For(new InstalledGameProfile { GameName = "Warzone" }));
        Assert.False(GameEntitlementIdentity.Covers(warzone, blackOps));
        // Coverage runs one way: the legacy family id covers a member title, but a member title
        // does not cover the family.
        Assert.True(GameEntitlementIdentity.Covers(family, blackOps));
        Assert.False(GameEntitlementIdentity.Covers(blackOps, family));
    }

    [Fact]
    public async Task LicenseServiceReportsTheServersRefusal()
    {
        int port;
        // Port 0 makes the system pick a free port; the probe is stopped so the HttpListener can
        // bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string? path = null;
        var server = Task.Run(async () =>
        {
            // Serves exactly one request, records its path, drains the body and answers 404 with a
            // JSON refusal.
            var context = await listener.GetContextAsync();
            path = context.Request.Url!.AbsolutePath;
            using (var reader = new StreamReader(context.Request.InputStream)) await reader.ReadToEndAsync();
            byte[] body = Encoding.UTF8.GetBytes("{\"authorized\":false,\"error\":\"license_not_found\",\"message\":\"No such license here.\"}");
            context.Response.StatusCode = 404;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            context.Response.Close();
        });
        // The base address ends in a slash; the asserted path shows the activation request is sent
        // to "activate" beneath it.
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/v1/licenses/") };
        var service = new LicenseService(TempDirectory(), http);

        var result = await service.ActivateAsync("mgf-abcdefgh-23456789-jklmnpqr-stuvwxyz", CancellationToken.None);
        // Awaited so the recorded path is set before it is checked.
        await server;

        Assert.False(result.Authorized);
        Assert.Equal("license_not_found", result.Code);
        Assert.Equal("No such license here.", result.Message);
        Assert.Equal("/api/v1/licenses/activate", path);
        // A refused activation must leave no stored licence.
        Assert.Null(service.StoredLicense);
    }

    [Fact]
    public async Task LicenseServiceRejectsAMalformedKeyWithoutAsking()
    {
        var handler = new CountingHandler();
        // Port 9 is never contacted, because the handler answers every request itself.
        var service = new LicenseService(TempDirectory(), new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:9/") });

        var result = await service.ActivateAsync("MGF-1234-not-a-key", CancellationToken.None);

        Assert.Equal("invalid_format", result.Code);
        Assert.False(result.Authorized);
        // Zero calls shows the key's format is checked before any request is sent.
        Assert.Equal(0, handler.Calls);
    }

    /// <summary>
    /// Only the id and the restart flag vary; detection always reports Unknown and apply and revert
    /// do nothing.
    /// </summary>
    private static Tweak Tweak(string id, bool restart) => new()
    {
        Id = id, Name = id, Description = id, Category = TweakCategory.Advanced, Risk = RiskLevel.Safe,
        RequiresRestart = restart, Detect = () => TweakState.Unknown, Apply = () => { }, Revert = () => { }
    };

    private static string TempDirectory()
    {
        string path = Path.Combine(Path.GetTempPath(), "dornevik-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Counts requests and fails each one with status 500, so any request made shows up in Calls.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));
        }
    }
}
