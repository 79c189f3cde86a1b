using TalneVio.App.Core;

// Optimizes every options.txt named on the command line, all or nothing.
try
{
    var batch = await new MinecraftOptionsBatchOptimizer().OptimizeAsync(args);
    foreach (var result in batch.Results)
    {
        Console.WriteLine($"{result.Path}: {string.Join(", ", result.ChangedKeys)}");
    }
    return 0;
}
catch (MinecraftOptionsBatchException error)
{
    Console.WriteLine(error.Path is null ? error.Code : $"{error.Code} {error.Path}");
    return 1;
}
