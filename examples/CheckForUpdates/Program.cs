// Checks for updates of the installed packages and downloads each newer file.
// Usage: CheckForUpdates <host> <token> <out-folder> <product> <semver> <name:semver:channel>...
using System.Net;
using Sirius;

// Builds an update request from the command-line arguments, asks the Sirius service which newer
// package versions exist, and downloads each listed file to
// <out-folder>/<package>/<semver>/<original filename>. ConsoleLogger is both the client's logger
// and the download progress sink, so log lines and percentages share the console. Exits with 1
// when the check throws or a target path falls outside the output folder, otherwise 0.
var logger = new ConsoleLogger();
var client = new SiriusClient(logger) { Host = new Uri(args[0]), ConsumerApiToken = args[1] };
// Each argument from the sixth on, such as "core:1.0.0:stable", is split at colons into name,
// semver and channel; one with fewer than three parts throws.
var request = new UpdateRequest
{
    product = args[3],
    semver = args[4],
    installed_packages = args.Skip(5).Select(a => a.Split(':'))
        .Select(p => new InstalledPackage { name = p[0], semver = p[1], channel = p[2] }).ToArray(),
};

UpdateResponse response;
try
{
    response = await client.CheckForUpdates(request, CancellationToken.None);
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Check failed: {ex.Message}");
    return 1;
}

foreach (var package in response.Manifest.Packages)
{
    foreach (var available in package.AvailablePackages)
    {
        Console.WriteLine($"Available: {package.Name} {available.Semver} ({available.Channel}), sha256 {available.Sha256}");
        // The trailing separator keeps a sibling such as "out-old" from passing the StartsWith
        // check for "out", so a name or filename holding ".." that resolves elsewhere is refused.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[2])) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, package.Name, available.Semver, available.FileHash.OriginalFilename));
        if (!path.StartsWith(root))
        {
            Console.Error.WriteLine($"Refused {path}: outside {root}");
            return 1;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var file = File.Create(path))
        {
            await client.DownloadFileAsync(new Uri(available.FileHash.Url), file, CancellationToken.None, logger);
        }
    }
}
return 0;

class ConsoleLogger : ISiriusLogger, IProgress<double>
{
    public void LogInfo(string message)
    {
        Console.WriteLine(message);
    }

    public void LogError(string message, HttpStatusCode? statusCode, Exception exception)
    {
        Console.Error.WriteLine($"{message} ({statusCode}): {exception.Message}");
    }

    public void Report(double value)
    {
        Console.WriteLine($"Progress {value:0}%");
    }
}
