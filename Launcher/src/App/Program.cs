/*
 * Starts the launcher from the console. It loads settings and the sign-in vault under the home
 * folder, runs the default-instance seeder, and prints the machine's hardware tier and caps. When
 * prompt words are given, it sends them as one user turn to the assistant and prints the reply
 * text. The exit code is 0 on success and 1 when the transport reports an AiTransportException.
 */
using Launcher.App.Ai;
using Launcher.Core.Ai;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Worlds;
using Launcher.Platform.Linux.Secrets;
using Launcher.Platform.Linux.Specs;
using Microsoft.Extensions.Logging;

// The launcher's start: dotnet run --project Launcher -- [prompt words]
var home = Environment.GetEnvironmentVariable("PELLATIA_HOME")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pellatia");
using var logging = LoggerFactory.Create(builder => builder.AddConsole());
var log = logging.CreateLogger("Launcher");

var settings = LauncherSettings.Load(Path.Combine(home, "settings.json"));
var vault = await SecretVaultSelector.SelectAsync(Path.Combine(home, "secret"), log, TimeSpan.FromSeconds(5));
var tokens = new VaultTokenStore(vault);
await new DefaultInstanceSeeder(new JsonInstanceStore(Path.Combine(home, "instances")), settings).SeedAsync();

var specs = await new LinuxSystemSpecsProvider().GetAsync();
var tier = PerformanceTierHeuristic.Classify(specs);
var caps = PerformanceCaps.For(tier);
Console.WriteLine(
    $"CPU {specs.Cpu.Model} ({specs.Cpu.LogicalProcessors} threads), RAM {specs.RamGb:0.#} GB, tier {tier},"
    + $" render distance {caps.RenderDistanceDefault} (cap {caps.RenderDistanceCap}),"
    + $" shaders {ShaderEligibility.Evaluate(specs)}, sign-in vault {vault.Kind}");

// With no prompt words the run ends after the hardware report, before any HTTP client is made.
if (args.Length == 0) return 0;

// PELLATIA_API_URL overrides the API base that the proxy's relative route resolves against.
using var api = new HttpClient
{
    BaseAddress = new Uri(Environment.GetEnvironmentVariable("PELLATIA_API_URL") ?? WorldsApiEndpoint.Production.ToString()),
};
var transport = new RoutingAiTransport(
    new HttpAiProxyTransport(api, new AssistantSessionStore(tokens, settings)), new AnthropicSdkTransport(tokens), tokens);
try
{
    var prompt = new AiTurn(AiRole.User, [new AiTextBlock(string.Join(' ', args))]);
    await foreach (var ev in transport.StreamAsync([prompt], [], "You are the launcher's assistant; answer briefly."))
    {
        // Only text deltas are printed; the closing AiTurnComplete is ignored.
        if (ev is AiTextDelta delta) Console.Write(delta.Text);
    }
    Console.WriteLine();
    return 0;
}
catch (AiTransportException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
