/*
 * Verifies signed release catalogs in two schema versions and maps either one to a common
 * CatalogManifest shape. Each Verify works in a fixed order: it checks the ECDSA signature over
 * the raw bytes, rejects repeated JSON property names, deserializes strictly, then runs Validate.
 * Every failure surfaces as a CatalogException carrying a code. CatalogValidation holds the shared
 * checks and settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace TalneVio.App.Core;
public sealed record ReleasePayload([property:JsonPropertyName("size")] long Size, [property:JsonPropertyName("sha256")] string Sha256, [property:JsonPropertyName("authenticodePublisher")] string AuthenticodePublisher);
public sealed record CatalogManifest(int SchemaVersion, long Sequence, DateTimeOffset PublishedAtUtc, Dictionary<string, CatalogComponent> Components);
public sealed record CatalogComponent(string Version, ReleaseTransport Transport, ReleasePayload Payload, string MinimumLauncherVersion, bool Revoked);
/// <summary>
/// Code carries a stable machine-readable identifier next to the user-facing message, so callers
/// can branch on it without parsing text.
/// </summary>
public sealed class CatalogException : Exception { public CatalogException(string code,string message):base(message){Code=code;} public string Code{get;} }
internal static class CatalogValidation {
 /// <summary>
 /// Validate requires the manifest's component keys to equal this set exactly under ordinal
 /// comparison, so a missing, extra or differently cased key fails.
 /// </summary>
 internal static readonly HashSet<string> RequiredComponents=new(StringComparer.Ordinal){"launcher","minecraft-codebuilder","parsec-zerotier","minecraft-education"};
 /// <summary>
 /// Unknown JSON properties and names that differ only in case make deserialization throw instead
 /// of being ignored.
 /// </summary>
 internal static readonly JsonSerializerOptions JsonOptions=new(){PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
 internal static void VerifySignature(ReadOnlySpan<byte> manifestBytes,string signatureBase64,string publicKeyPem) {
  byte[] signature;
  // Surrounding whitespace is trimmed first, and malformed base64 becomes a format-specific
  // catalog error rather than a signature mismatch.
  try{signature=Convert.FromBase64String(signatureBase64.Trim());}catch(FormatException ex){throw new CatalogException("CATALOG_SIGNATURE_FORMAT_INVALID","Podpis katalogu ma nieprawidłowy format."){Source=ex.Source};}
  using var key=ECDsa.Create(); key.ImportFromPem(publicKeyPem.AsSpan());
  // The signature must be a DER-encoded ECDSA signature over SHA-256 of the exact manifest bytes,
  // which is why callers verify before any parsing.
  if(!key.VerifyData(manifestBytes,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence)) throw new CatalogException("CATALOG_SIGNATURE_INVALID","Nie udało się potwierdzić podpisu katalogu aktualizacji.");
 }
 internal static void RejectDuplicateProperties(ReadOnlySpan<byte> bytes) {
  // Keeps a stack with one ordinal name set per open object, and a name already present in the
  // innermost set throws. Reader syntax errors, including comments, are reported as invalid
  // structure.
  try{var reader=new Utf8JsonReader(bytes,new JsonReaderOptions{CommentHandling=JsonCommentHandling.Disallow});var properties=new Stack<HashSet<string>>();while(reader.Read()){if(reader.TokenType==JsonTokenType.StartObject)properties.Push(new HashSet<string>(StringComparer.Ordinal));else if(reader.TokenType==JsonTokenType.EndObject)properties.Pop();else if(reader.TokenType==JsonTokenType.PropertyName&&(properties.Count==0||!properties.Peek().Add(reader.GetString()!)))throw new CatalogException("CATALOG_JSON_INVALID","Katalog aktualizacji zawiera powtórzone pole.");}}catch(JsonException){throw new CatalogException("CATALOG_JSON_INVALID","Katalog aktualizacji ma nieprawidłową strukturę.");}
 }
 /// <summary>
 /// Accepts only the exact round-tripped form. For example, "1.2.3" with 3 parts parses and prints
 /// back as "1.2.3", so it passes. "01.2.3" prints as "1.2.3" and fails, and "1.2" fails for 3
 /// parts because the dot count differs.
 /// </summary>
 internal static bool IsCanonicalVersion(string? value,int partCount) => !string.IsNullOrEmpty(value)&&value.Split('.').Length==partCount&&Version.TryParse(value,out var v)&&v.ToString(partCount).Equals(value,StringComparison.Ordinal);
 /// <summary>
 /// Only exactly 64 lowercase hex characters pass, so an uppercase digest is rejected.
 /// </summary>
 internal static bool IsCanonicalSha256(string? value) => value is { Length: 64 } && value.All(c=>c is >= '0' and <= '9' or >= 'a' and <= 'f');
 /// <summary>
 /// Because &amp;&amp; binds tighter than ||, there are two alternatives. Any component may use the
 /// first host and path prefix, but only minecraft-education may also use the second. Hosts compare
 /// case-insensitively and paths ordinally.
 /// </summary>
 internal static bool IsAllowedArtifactUri(string id,Uri uri) => uri.Host.Equals("files.school.example",StringComparison.OrdinalIgnoreCase)&&uri.AbsolutePath.StartsWith("/talnevio-app/releases/",StringComparison.Ordinal)||id=="minecraft-education"&&uri.Host.Equals("downloads.minecrafteduservices.com",StringComparison.OrdinalIgnoreCase)&&uri.AbsolutePath.StartsWith("/retailbuilds/Msi/x64/",StringComparison.Ordinal);
}
public sealed class ReleaseCatalogVerifier {
 private readonly string _publicKeyPem;
 public ReleaseCatalogVerifier(string publicKeyPem) => _publicKeyPem=publicKeyPem;
 /// <summary>
 /// A JSON null literal deserializes to null and is reported as invalid structure, the same as a
 /// parse failure.
 /// </summary>
 public ReleaseManifest Verify(ReadOnlySpan<byte> manifestBytes,string signatureBase64) { CatalogValidation.VerifySignature(manifestBytes,signatureBase64,_publicKeyPem); CatalogValidation.RejectDuplicateProperties(manifestBytes); ReleaseManifest manifest; try{manifest=JsonSerializer.Deserialize<ReleaseManifest>(manifestBytes,CatalogValidation.JsonOptions)??throw new JsonException("empty manifest");}catch(JsonException){throw new CatalogException("CATALOG_JSON_INVALID","Katalog aktualizacji ma nieprawidłową strukturę.");} Validate(manifest); return manifest; }
 /// <summary>
 /// minecraft-education needs a four-part version and other components need three. Sizes must be in
 /// 1 to 2147483648 bytes inclusive. The URL must be absolute HTTPS and pass the host and path
 /// check.
 /// </summary>
 public static void Validate(ReleaseManifest manifest) { if(manifest.SchemaVersion!=1||manifest.Sequence<1||manifest.PublishedAtUtc==default) throw new CatalogException("CATALOG_SCHEMA_INVALID","Katalog aktualizacji ma nieobsługiwaną wersję."); if(manifest.Components==null||!CatalogValidation.RequiredComponents.SetEquals(manifest.Components.Keys)) throw new CatalogException("CATALOG_COMPONENTS_INVALID","Katalog aktualizacji nie zawiera dokładnego zestawu komponentów."); foreach(var (id,c) in manifest.Components) { if(c is null) throw new CatalogException("CATALOG_COMPONENT_INVALID","Wpis komponentu "+id+" jest nieprawidłowy."); var parts=id=="minecraft-education"?4:3; if(!CatalogValidation.IsCanonicalVersion(c.Version,parts)||!CatalogValidation.IsCanonicalVersion(c.MinimumLauncherVersion,3)||c.Size is <= 0 or > 2147483648L||!CatalogValidation.IsCanonicalSha256(c.Sha256)||!Uri.TryCreate(c.Url,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||!CatalogValidation.IsAllowedArtifactUri(id,uri)) throw new CatalogException("CATALOG_COMPONENT_INVALID","Wpis komponentu "+id+" jest nieprawidłowy."); } }
 /// <summary>
 /// Schema 1 entries carry a single size and hash, so the same pair fills both transport and
 /// payload, with "identity" compression. Call this only after Validate, which guarantees
 /// Components is non-null.
 /// </summary>
 public static CatalogManifest Normalize(ReleaseManifest manifest) => new(manifest.SchemaVersion,manifest.Sequence,manifest.PublishedAtUtc,manifest.Components.ToDictionary(item=>item.Key,item=>new CatalogComponent(item.Value.Version,new ReleaseTransport(item.Value.Url,item.Value.Size,item.Value.Sha256,"identity"),new ReleasePayload(item.Value.Size,item.Value.Sha256,item.Value.AuthenticodePublisher),item.Value.MinimumLauncherVersion,item.Value.Revoked),StringComparer.Ordinal));
}
public sealed class ReleaseCatalogV2Verifier {
 private readonly string _publicKeyPem;
 /// <summary>
 /// When true, an empty or whitespace AuthenticodePublisher passes validation.
 /// </summary>
 private readonly bool _allowNullPublisher;
 public ReleaseCatalogV2Verifier(string publicKeyPem,bool allowNullPublisher=false) { _publicKeyPem=publicKeyPem;_allowNullPublisher=allowNullPublisher; }
 public ReleaseManifestV2 Verify(ReadOnlySpan<byte> manifestBytes,string signatureBase64) { CatalogValidation.VerifySignature(manifestBytes,signatureBase64,_publicKeyPem); CatalogValidation.RejectDuplicateProperties(manifestBytes); ReleaseManifestV2 manifest; try{manifest=JsonSerializer.Deserialize<ReleaseManifestV2>(manifestBytes,CatalogValidation.JsonOptions)??throw new JsonException("empty manifest");}catch(JsonException){throw new CatalogException("CATALOG_JSON_INVALID","Katalog aktualizacji ma nieprawidłową strukturę.");} Validate(manifest,_allowNullPublisher); return manifest; }
 /// <summary>
 /// Adds to the schema 1 rules: MinimumLauncherVersion must be at least 0.2.0, and transport and
 /// payload are each checked. minecraft-education must be "identity" with matching size and hash.
 /// Other components must be "brotli", have a smaller transport and have a URL ending ".exe.br".
 /// For example, a 10,000,000-byte payload with a 4,000,000-byte transport passes, while equal
 /// sizes fail.
 /// </summary>
 public static void Validate(ReleaseManifestV2 manifest,bool allowNullPublisher=false) { if(manifest.SchemaVersion!=2||manifest.Sequence<1||manifest.PublishedAtUtc==default) throw new CatalogException("CATALOG_SCHEMA_INVALID","Katalog aktualizacji ma nieobsługiwaną wersję."); if(manifest.Components==null||!CatalogValidation.RequiredComponents.SetEquals(manifest.Components.Keys)) throw new CatalogException("CATALOG_COMPONENTS_INVALID","Katalog aktualizacji nie zawiera dokładnego zestawu komponentów."); foreach(var (id,c) in manifest.Components) { if(c?.Transport is null||c.Payload is null) throw new CatalogException("CATALOG_COMPONENT_INVALID","Wpis komponentu "+id+" jest nieprawidłowy."); var parts=id=="minecraft-education"?4:3; var t=c.Transport; var p=c.Payload; if(!CatalogValidation.IsCanonicalVersion(c.Version,parts)||!CatalogValidation.IsCanonicalVersion(c.MinimumLauncherVersion,3)||Version.Parse(c.MinimumLauncherVersion)<new Version(0,2,0)||t.Size is <=0 or >2147483648L||p.Size is <=0 or >2147483648L||!CatalogValidation.IsCanonicalSha256(t.Sha256)||!CatalogValidation.IsCanonicalSha256(p.Sha256)||!Uri.TryCreate(t.Url,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||!CatalogValidation.IsAllowedArtifactUri(id,uri)||(!allowNullPublisher&&string.IsNullOrWhiteSpace(p.AuthenticodePublisher))) throw new CatalogException("CATALOG_COMPONENT_INVALID","Wpis komponentu "+id+" jest nieprawidłowy."); if(id=="minecraft-education") { if(t.Compression!="identity"||t.Size!=p.Size||!t.Sha256.Equals(p.Sha256,StringComparison.Ordinal)) throw new CatalogException("CATALOG_COMPONENT_INVALID","Wpis Minecraft Education ma niespójne metadane transportu."); } else if(t.Compression!="brotli"||t.Size>=p.Size||!uri.AbsolutePath.EndsWith(".exe.br",StringComparison.Ordinal)) throw new CatalogException("CATALOG_COMPONENT_INVALID","Wpis komponentu "+id+" ma nieprawidłowy transport."); } }
 /// <summary>
 /// Transport and Payload objects are carried over as they are, with no copying or re-deriving.
 /// </summary>
 public static CatalogManifest Normalize(ReleaseManifestV2 manifest) => new(manifest.SchemaVersion,manifest.Sequence,manifest.PublishedAtUtc,manifest.Components.ToDictionary(item=>item.Key,item=>new CatalogComponent(item.Value.Version,item.Value.Transport,item.Value.Payload,item.Value.MinimumLauncherVersion,item.Value.Revoked),StringComparer.Ordinal));
}
