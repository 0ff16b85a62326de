/*
 * Starts the REST service once per test class through the RunningService fixture and checks its
 * HTTP answers. The tests cover the version endpoint, the status codes for refused, unknown and
 * malformed requests, and a client that drops mid-request. The fixture picks a free port and
 * launches the program from the repository root with the example data and an absent licence file.
 * It waits for the start line, then shares its HttpClient with the tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace splg;

/// <summary>
/// Runs the service program on a free loopback port, with the example definitions and lists and a
/// licence file that does not exist, for the tests of one class; it is stopped when they end.
/// </summary>
public sealed class RunningService : IDisposable
{
    private readonly Process process;
    public readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public RunningService()
    {
        // Port 0 makes the OS assign a free port. The listener is stopped straight away so that
        // the service can bind that port.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        process = Repo.Start("service", Repo.Root, "start", "none.lic", "example/defs", "example/sl", "127.0.0.1", port.ToString(), "10");
        // Reading the first line blocks until the service reports it is running, so no request is
        // sent before then.
        Assert.StartsWith("SPLG-Grouper REST-Service running on", process.StandardOutput.ReadLine());
        // Drains the remaining output in the background so the service never blocks on writing to
        // a full pipe.
        Task.Run(() => process.StandardOutput.ReadToEnd());
        client.BaseAddress = new Uri("http://127.0.0.1:" + port);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree started through the dotnet host.
        process.Kill(true);
        process.Dispose();
    }
}

public class ServiceTests : IClassFixture<RunningService>
{
    private readonly HttpClient client;

    public ServiceTests(RunningService service)
    {
        client = service.client;
    }

    private async Task<HttpStatusCode> Post(string path, string body)
    {
        return (await client.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"))).StatusCode;
    }

    [Fact]
    public async Task UsageVersionAndGetVersionAnswer()
    {
        // Run without arguments, the program prints its usage. With version, it prints the same
        // string that Version.Get returns.
        Assert.StartsWith("service <cmd> [<arg> ...]", Repo.Run("service", Repo.Root).output);
        Assert.Equal(Version.Get(), Repo.Run("service", Repo.Root, "version").output.Trim());

        HttpResponseMessage response = await client.GetAsync("/version");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("{\"status\": 200, \"text\": \"OK\", \"result\": {\"version\": \"" + Version.Get() + "\"}}",
            await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task GroupingTheExampleCaseWithoutALicenceIsForbidden()
    {
        // The licence file none.lic does not exist, so grouping the example case answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, await Post("/group/A_2024", File.ReadAllText(Repo.Path("example/case.json"))));
    }

    [Fact]
    public async Task AnUnknownReleasePathOrBodyIsAnError()
    {
        // An unknown release gives 400, an unknown path 404, and a body that is not JSON 500.
        Assert.Equal(HttpStatusCode.BadRequest, await Post("/group/A_2030", "{}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/nothing")).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, await Post("/group/A_2024", "not json"));
    }

    [Fact]
    public async Task AClientThatLeavesMidRequestDoesNotStopTheService()
    {
        using (TcpClient gone = new("127.0.0.1", client.BaseAddress!.Port))
        {
            // Announces 1000 body bytes but sends only one. A linger time of 0 then makes the
            // close reset the connection mid-request.
            gone.GetStream().Write(Encoding.ASCII.GetBytes("POST /group/A_2024 HTTP/1.0\r\nContent-Length: 1000\r\n\r\n{"));
            gone.LingerState = new LingerOption(true, 0);
        }
        // Gives the service time to handle the reset before the next request checks that it still
        // answers.
        Thread.Sleep(500);

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/version")).StatusCode);
    }
}
