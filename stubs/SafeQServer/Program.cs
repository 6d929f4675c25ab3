// Stand-in for a SafeQ management server's Device API and its terminal servers' SQTS API, so that the
// migration tool's back end can be run and tested here. It is not the real product: it answers only the
// calls the back end makes, from the JSON data file it is given.
//   dotnet run --project stubs/SafeQServer -- <data file> <Device API port>
// The Device API listens on https://127.0.0.1:<port>/api/v1, the SQTS API on https://<address>:5022/ts/v1
// for every SPOC address and every target address of the data file, all with one self-signed certificate.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

const int sqtsPort = 5022;
var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(args[0]));
var deviceApiPort = int.Parse(args[1]);
var spocs = data.SpocGroups.SelectMany(g => g.Spocs).ToList();
var devices = spocs.SelectMany(s => s.Devices).ToDictionary(d => d.Id);
var sqtsAddresses = spocs.Select(s => s.NetworkAddress).Concat(data.TargetAddresses).Distinct().ToList();
var tokens = new ConcurrentDictionary<string, string>();
var certificate = CreateCertificate(sqtsAddresses.Append("127.0.0.1"));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, deviceApiPort, listen => listen.UseHttps(certificate));
    foreach (var address in sqtsAddresses)
        kestrel.Listen(IPAddress.Parse(address), sqtsPort, listen => listen.UseHttps(certificate));
});
var app = builder.Build();

bool IsAccount(string username, string password) =>
    data.Accounts.Any(a => a.Username == username && a.Password == password);

// Device API: JSON:API documents, Basic credentials
var deviceApi = app.MapGroup("/api/v1").RequireHost($"*:{deviceApiPort}").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    var pair = header.StartsWith("Basic ")
        ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2)
        : new string[0];
    return pair.Length == 2 && IsAccount(pair[0], pair[1]) ? await next(context) : Results.Unauthorized();
});

object DeviceJson(Device d) => new
{
    id = d.Id,
    attributes = new { name = d.Name, networkAddress = d.NetworkAddress, terminal = new { status = d.TerminalStatus } }
};

IResult DevicePage(Device[] list, int page, int size) => size <= 0 || page < 0
    ? Results.BadRequest()
    : Results.Json(new
    {
        data = list.Skip(page * size).Take(size).Select(DeviceJson),
        meta = new { page = new { number = page, size, totalPages = (list.Length + size - 1) / size, totalElements = list.Length } }
    });

deviceApi.MapGet("/devices", () => DevicePage(devices.Values.ToArray(), 0, Math.Max(devices.Count, 1)));

deviceApi.MapGet("/spooler-controller-groups", () => Results.Json(new
{
    data = data.SpocGroups.Select(g => new { id = g.Id, attributes = new { name = g.Name, defaultGroup = g.DefaultGroup } })
}));

deviceApi.MapGet("/spooler-controller-groups/{id}/spooler-controllers", (string id) =>
{
    var group = data.SpocGroups.FirstOrDefault(g => g.Id == id);
    return group == null
        ? Results.NotFound()
        : Results.Json(new { data = group.Spocs.Select(s => new { id = s.Id, attributes = new { networkAddress = s.NetworkAddress } }) });
});

deviceApi.MapGet("/spooler-controllers/{id}/devices", (string id, int page, int size) =>
{
    var spoc = spocs.FirstOrDefault(s => s.Id == id);
    return spoc == null ? Results.NotFound() : DevicePage(spoc.Devices, page, size);
});

// SQTS API of every terminal server: the address a request comes to is the terminal server it talks to
var sqtsApi = app.MapGroup("/ts/v1").RequireHost($"*:{sqtsPort}");

sqtsApi.MapGet("/nodeStatus/terminalserver", () => Results.Ok(new { status = "RUNNING" }));

sqtsApi.MapPost("/auth", (AuthRequest request, HttpContext context) =>
{
    if (request?.Credentials == null || !IsAccount(request.Credentials.Username, request.Credentials.Password))
        return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = context.Connection.LocalIpAddress.ToString();
    context.Response.Headers["Auth-SQTA-Token"] = token;
    return Results.StatusCode(StatusCodes.Status201Created);
});

sqtsApi.MapPatch("/terminal/{deviceGuid}", (string deviceGuid, TerminalPatch patch, HttpContext context) =>
{
    var terminalServer = context.Connection.LocalIpAddress.ToString();
    if (!tokens.TryGetValue(context.Request.Headers["Auth-SQTA-Token"].ToString(), out var issuer) || issuer != terminalServer)
        return Results.Unauthorized();
    if (!devices.ContainsKey(deviceGuid))
        return Results.NotFound();
    if (patch?.IsLeader != true)
        return Results.BadRequest();
    Console.WriteLine($"Terminal server {terminalServer} now owns device {deviceGuid}");
    return Results.Ok();
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine(
    $"SafeQ stand-in ready: Device API on https://127.0.0.1:{deviceApiPort}, SQTS API on port {sqtsPort} of {string.Join(", ", sqtsAddresses)}"));
app.Run();

static X509Certificate2 CreateCertificate(System.Collections.Generic.IEnumerable<string> addresses)
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=SafeQ stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    foreach (var address in addresses)
        names.AddIpAddress(IPAddress.Parse(address));
    request.CertificateExtensions.Add(names.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}

record StubData(Account[] Accounts, SpocGroup[] SpocGroups, string[] TargetAddresses);
record Account(string Username, string Password);
record SpocGroup(string Id, string Name, bool DefaultGroup, Spoc[] Spocs);
record Spoc(string Id, string NetworkAddress, Device[] Devices);
record Device(string Id, string Name, string NetworkAddress, string TerminalStatus);
record AuthRequest(AuthCredentials Credentials);
record AuthCredentials(string Username, string Password);
record TerminalPatch(bool IsLeader);
