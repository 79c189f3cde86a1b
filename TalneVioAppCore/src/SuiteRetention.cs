/*
 * Keeps a JSON history of at most two validated suite states and deletes older launcher and
 * component version directories that no retained suite uses. RecordHealthyAsync collects suites in
 * order: the current one, then the previous one, then stored history entries. Every suite must
 * pass IsSafeSuite, duplicates are dropped by hash, and the collected set is written before any
 * deletion. Prune then removes sibling directories named by a three-part version, unless they are
 * kept, hold a reparse point, or contain a top-level executable the callback reports as running.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalneVio.App.Core;

public sealed record SuiteHistory(
 [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
 [property: JsonPropertyName("suites")] IReadOnlyList<SuiteState> Suites);

public sealed class SuiteRetention(string stateDirectory, string versionsDirectory, string componentsDirectory)
{
 private readonly string _historyPath = Path.Combine(stateDirectory, "suite-history.json");
 /// <summary>
 /// The trailing separator makes this root match the values IsDirectChild builds for comparison.
 /// </summary>
 private readonly string _versionsRoot = WithSeparator(versionsDirectory);

 public async Task RecordHealthyAsync(
  SuiteState current,
  SuiteState? previous,
  Func<string, bool> isExecutableRunning,
  CancellationToken cancellationToken = default)
 {
  // An invalid current suite stops the method before the history is written or anything is
  // deleted.
  if (!IsSafeSuite(current)) throw new InvalidOperationException("SUITE_RETENTION_CURRENT_INVALID");
  var retained = new List<SuiteState> { current };
  if (previous is not null && IsSafeSuite(previous) && !SameSuite(current, previous))
   retained.Add(previous);
  foreach (var suite in await ReadAsync(cancellationToken))
  {
   // Stops at two suites, so the history never holds more than current plus one other.
   if (retained.Count == 2) break;
   if (IsSafeSuite(suite) && retained.All(item => !SameSuite(item, suite))) retained.Add(suite);
  }
  await AtomicFile.WriteTextAsync(_historyPath, JsonSerializer.Serialize(new SuiteHistory(1, retained)), cancellationToken);
  // With only one suite known, nothing is pruned. Directories are deleted only once a second
  // validated suite is retained.
  if (retained.Count < 2) return;
  Prune(_versionsRoot, retained.Select(item => item.Launcher.ExecutablePath), isExecutableRunning);
  foreach (var componentId in new[] { "minecraft-codebuilder", "parsec-zerotier" })
   Prune(WithSeparator(Path.Combine(componentsDirectory, componentId)), retained.Select(item => item.Components[componentId].ExecutablePath), isExecutableRunning);
 }

 private async Task<IReadOnlyList<SuiteState>> ReadAsync(CancellationToken cancellationToken)
 {
  // A missing, unreadable or malformed file, a wrong schema, or more than two suites all yield an
  // empty list. Such a history is treated as absent rather than failing the run.
  if (!File.Exists(_historyPath)) return [];
  try
  {
   var bytes = await File.ReadAllBytesAsync(_historyPath, cancellationToken);
   CatalogValidation.RejectDuplicateProperties(bytes);
   var history = JsonSerializer.Deserialize<SuiteHistory>(bytes, CatalogValidation.JsonOptions);
   return history?.SchemaVersion == 1 && history.Suites is { Count: <= 2 } ? history.Suites : [];
  }
  catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or CatalogException) { return []; }
 }

 private static void Prune(string root, IEnumerable<string> retainedExecutables, Func<string, bool> isExecutableRunning)
 {
  if (!Directory.Exists(root)) return;
  // The keep set holds each retained executable's parent directory, normalized and compared
  // ignoring case.
  var keep = retainedExecutables.Select(path => WithSeparator(Path.GetDirectoryName(Path.GetFullPath(path))!))
   .ToHashSet(StringComparer.OrdinalIgnoreCase);
  foreach (var candidate in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
  {
   var normalized = WithSeparator(candidate);
   // Directories with names such as "1.2" or "latest" are never touched, because only canonical
   // version names are candidates.
   if (keep.Contains(normalized) || !IsDirectChild(root, normalized) || !IsCanonicalVersion(Path.GetFileName(candidate)) || ContainsReparsePoint(candidate)) continue;
   string[] executables;
   try { executables = Directory.GetFiles(candidate, "*.exe", SearchOption.TopDirectoryOnly); }
   catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
   // The reparse check is repeated just before deletion. Any executable reported as running spares
   // the whole directory.
   if (executables.Any(isExecutableRunning) || ContainsReparsePoint(candidate)) continue;
   // Deletion failures are ignored, so the directory is tried again on a later run.
   try { Directory.Delete(candidate, true); }
   catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
  }
 }

 /// <summary>
 /// The suite version must equal the launcher version. The launcher must be TalneVioApp.exe inside
 /// a folder named by that version directly under the versions root.
 /// </summary>
 private bool IsSafeSuite(SuiteState suite)
  => suite.SchemaVersion == 1
   && IsCanonicalVersion(suite.SuiteVersion)
   && suite.Launcher is not null
   && IsCanonicalVersion(suite.Launcher.Version)
   && suite.SuiteVersion == suite.Launcher.Version
   && IsExpectedExecutable(_versionsRoot, suite.Launcher.ExecutablePath, suite.Launcher.Version, "TalneVioApp.exe")
   && suite.Components is not null
   && new HashSet<string>(["minecraft-codebuilder", "parsec-zerotier"], StringComparer.Ordinal)
     .SetEquals(suite.Components.Keys)
   && new[] { "minecraft-codebuilder", "parsec-zerotier" }.All(id =>
     IsCanonicalVersion(suite.Components[id].Version)
     && IsExpectedComponentExecutable(WithSeparator(Path.Combine(componentsDirectory, id)), suite.Components[id].ExecutablePath, suite.Components[id].Version, id));

 /// <summary>
 /// Identity is by SHA-256 only. Each component of left must have a matching hash in right.
 /// </summary>
 private static bool SameSuite(SuiteState left, SuiteState right)
  => left.Launcher.Sha256.Equals(right.Launcher.Sha256, StringComparison.OrdinalIgnoreCase)
   && left.Components.All(item => right.Components.TryGetValue(item.Key, out var value)
    && value.Sha256.Equals(item.Value.Sha256, StringComparison.OrdinalIgnoreCase));

 /// <summary>
 /// The tree is walked with an explicit stack. A reparse point at any depth, or any enumeration
 /// error, counts as found, so the directory is kept.
 /// </summary>
 private static bool ContainsReparsePoint(string directory)
 {
  try
  {
   var stack = new Stack<DirectoryInfo>();
   stack.Push(new DirectoryInfo(directory));
   while (stack.Count > 0)
   {
    var current = stack.Pop();
    if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return true;
    foreach (var child in current.EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly))
    {
     if ((child.Attributes & FileAttributes.ReparsePoint) != 0) return true;
     if (child is DirectoryInfo nested) stack.Push(nested);
    }
   }
   return false;
  }
  catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
 }

 /// <summary>
 /// Example: with root C:\v\ and version 1.2.3, C:\v\1.2.3\TalneVioApp.exe passes, while
 /// C:\v\1.2.3\sub\TalneVioApp.exe fails because its parent's name is sub.
 /// </summary>
 private static bool IsExpectedExecutable(string root, string path, string version, string fileName)
 {
  var full = Path.GetFullPath(path);
  var parent = Path.GetDirectoryName(full);
  return parent is not null
   && Path.GetFileName(full).Equals(fileName, StringComparison.OrdinalIgnoreCase)
   && Path.GetFileName(parent).Equals(version, StringComparison.Ordinal)
   && IsDirectChild(root, WithSeparator(parent));
 }

 private static bool IsExpectedComponentExecutable(string root, string path, string version, string componentId)
 {
  var full = Path.GetFullPath(path);
  var parent = Path.GetDirectoryName(full);
  return parent is not null
   && BundleManifestParser.IsExpectedFileName(componentId, Path.GetFileName(full))
   && Path.GetFileName(parent).Equals(version, StringComparison.Ordinal)
   && IsDirectChild(root, WithSeparator(parent));
 }

 /// <summary>
 /// Example: C:\v\1.2.3\ is trimmed to C:\v\1.2.3, its parent C:\v becomes C:\v\, and that equals
 /// the root.
 /// </summary>
 private static bool IsDirectChild(string root, string directory)
  => WithSeparator(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!)
   .Equals(root, StringComparison.OrdinalIgnoreCase);

 private static bool IsCanonicalVersion(string value)
  => value.Split('.').Length == 3 && Version.TryParse(value, out var parsed) && parsed.ToString(3) == value;

 /// <summary>
 /// Trims every trailing separator and appends exactly one, so equal directories compare equal as
 /// strings.
 /// </summary>
 private static string WithSeparator(string path)
  => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
}
