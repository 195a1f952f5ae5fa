// Example: dotnet run --project example -- write CONTAINER ID=FILE...
//          dotnet run --project example -- read CONTAINER ID...
using System;
using System.IO;
using System.Linq;
using Intuit.Application.ProSeries.ZipFileContainerAPI;

var container = new ZipFileContainer();
string containerPath = Path.GetFullPath(args[1]);

if (args[0] == "write")
{
    var items = args.Skip(2).Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => File.ReadAllText(x[1]));
    Console.WriteLine(container.WriteZipFileContainer(containerPath, items));
    Console.WriteLine(container.GetManifestFileContent());
}
else
{
    foreach (var item in container.ReadZipFileContainer(containerPath, args.Skip(2).ToList()))
    {
        Console.WriteLine(item.Key + ": " + item.Value);
    }
}
