// Stand-in for the Sirius update service, so that the SiriusClient library can be tried here.
// Settings: --Token <token> --Packages <folder laid out <name>/<channel>/<semver>/<file>>.
using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json;
using Sirius;

var app = WebApplication.Create(args);
var token = app.Configuration["Token"];
var packages = Path.GetFullPath(app.Configuration["Packages"]);
var contentTypes = new FileExtensionContentTypeProvider();
var checks = 0;

string ContentType(string file)
{
    return contentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream";
}

AvailablePackage Describe(HttpRequest request, string file)
{
    var bytes = File.ReadAllBytes(file);
    var path = Path.GetRelativePath(packages, file).Replace('\\', '/');
    var parts = path.Split('/');
    return new AvailablePackage
    {
        Semver = parts[2],
        Channel = parts[1],
        FileHash = new FileHash
        {
            Url = $"{request.Scheme}://{request.Host}/files/{path}",
            FileSize = (ulong)bytes.Length,
            OriginalFilename = Path.GetFileName(file),
            ContentType = ContentType(file),
        },
        Md5 = Convert.ToHexStringLower(MD5.HashData(bytes)),
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
    };
}

app.MapPost("/api/v1/updates/manifest", async (HttpRequest request) =>
{
    if (request.Headers.Authorization != $"Token token=\"{token}\"")
    {
        return Results.Unauthorized();
    }

    var ur = JsonConvert.DeserializeObject<UpdateRequest>(await new StreamReader(request.Body).ReadToEndAsync());
    if (request.Headers["ignore-metering"] != "true")
    {
        Console.WriteLine($"Metered checks: {Interlocked.Increment(ref checks)}");
    }

    var found = ur.installed_packages.Select(installed =>
    {
        var folder = Path.Combine(packages, installed.name, installed.channel);
        var newer = Directory.Exists(folder)
            ? Directory.GetDirectories(folder)
                .Where(d => Version.TryParse(Path.GetFileName(d), out var v) && v > Version.Parse(installed.semver))
                .OrderBy(d => Version.Parse(Path.GetFileName(d)))
                .SelectMany(Directory.GetFiles)
            : Enumerable.Empty<string>();
        return new Package { Name = installed.name, AvailablePackages = newer.Select(f => Describe(request, f)).ToArray() };
    });
    var response = new UpdateResponse
    {
        Status = "ok",
        Manifest = new Manifest { Product = ur.product, Build = ur.build, Semver = ur.semver, Packages = found.ToArray() },
    };
    return Results.Content(JsonConvert.SerializeObject(response), "application/json");
});

app.MapGet("/files/{**path}", (string path) =>
{
    var file = Path.Combine(packages, path);
    return File.Exists(file) ? Results.File(file, ContentType(file)) : Results.NotFound();
});

app.Run();
