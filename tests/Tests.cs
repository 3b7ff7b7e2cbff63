using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using EntityValueSetter;
using inRiver.Remoting;
using Xunit;

// Starts the stand-in PIM server on a free loopback port with a copy of the sample data, and stops it when done.
public class PimServerFixture : IDisposable
{
    public readonly string DataFile = Path.GetTempFileName();
    public readonly string Url;
    private readonly Process server;

    public PimServerFixture()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "sample-data.json"), DataFile, true);
        // Port 0 lets the system pick a free port. The listener is stopped at once so the server
        // process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        server = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "PimServer.dll"), DataFile, "--urls", Url]);
        using var client = new HttpClient();
        // Retries every 200 ms until any HTTP answer arrives; a 404 also counts. After 101 failed
        // attempts, about 20 seconds, the exception escapes the constructor.
        for (var tries = 0; ; tries++)
        {
            try { client.GetAsync(Url).Wait(); return; }
            catch when (tries < 100) { Thread.Sleep(200); }
        }
    }

    /// <summary>
    /// Passing true also ends the processes started by the dotnet host.
    /// </summary>
    public void Dispose() => server.Kill(true);
}

public class Tests(PimServerFixture pim) : IClassFixture<PimServerFixture>
{
    /// <summary>
    /// Console output and the exit code are process-wide. The code resets ExitCode first so a value
    /// of 1 from an earlier run cannot leak into this one.
    /// </summary>
    private static string Run(params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Environment.ExitCode = 0;
        // The array is wrapped so that Invoke passes it as the single string[] parameter of Main.
        typeof(LoginHelper).Assembly.EntryPoint.Invoke(null, [args]);
        return output.ToString().Trim();
    }

    private string RunConfig(params string[] lines)
    {
        var config = Path.GetTempFileName();
        File.WriteAllLines(config, lines.Select(l => l.Replace("{url}", pim.Url)));
        return Run(config);
    }

    [Fact]
    public void SetsFieldsAndStoresThem()
    {
        // The value "a=b" expects only the first '=' to split key from value.
        Assert.Equal("", RunConfig("EntityID=2", "PIMURL={url}", "ProductName=Desk", "ProductDescription=a=b"));
        Assert.Equal(0, Environment.ExitCode);

        var fields = JsonNode.Parse(File.ReadAllText(pim.DataFile))["Entities"]["2"]["Fields"];
        Assert.Equal("Desk", (string)fields["ProductName"]);
        Assert.Equal("a=b", (string)fields["ProductDescription"]);
    }

    [Theory]
    [InlineData(";Foo;Bar has not been recognised as proper FieldType for Product Entity type!", "EntityID=1", "PIMURL={url}", "Foo=1", "ProductName=X", "Bar=2")]
    [InlineData("EnitityID not found in the system!", "EntityID=99", "PIMURL={url}")]
    [InlineData("EntityID is not recognized as proper number!", "EntityID=one", "PIMURL={url}")]
    [InlineData("EntityID has not been set!", "PIMURL={url}")]
    [InlineData("PIMURL has not been set!", "EntityID=1")]
    [InlineData("EntityID defined twice in config file", "EntityID=1", "PIMURL={url}", "EntityID=2")]
    public void PrintsWhatIsWrongWithTheConfig(string message, params string[] lines)
    {
        var data = File.ReadAllText(pim.DataFile);
        Assert.Equal(message, RunConfig(lines));
        Assert.Equal(1, Environment.ExitCode);
        // An unchanged file shows that nothing was written when the config was rejected.
        Assert.Equal(data, File.ReadAllText(pim.DataFile));
    }

    [Fact]
    public void PrintsAMissingConfigFile()
    {
        Assert.Equal("Config file not found!", Run("no-such-file.txt"));
        Assert.Equal("path to configuration file is missing!", Run());
    }

    [Fact]
    public void SignInKeepsTheInstanceUnlessANewOneIsForced()
    {
        LoginHelper.InitializeRemoteManager("login", "password", pim.Url);
        var instance = RemoteManager.DataService;

        // An instance already exists, so signing in again with other credentials must keep it.
        LoginHelper.InitializeRemoteManager("other", "other", pim.Url);
        Assert.Same(instance, RemoteManager.DataService);

        LoginHelper.InitializeRemoteManager("other", "other", pim.Url, createNewInstance: true);
        Assert.NotSame(instance, RemoteManager.DataService);
    }
}
