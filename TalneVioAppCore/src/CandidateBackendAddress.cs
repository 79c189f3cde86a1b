/*
 * Restricts backend base URIs to a fixed set by exact comparison of the absolute URI string.
 */
namespace TalneVio.App.Core;

public static class CandidateBackendAddress
{
    public const string PublicBase = "https://dysk.school.example/talnevio-app/api/candidate/";
    public const string LocalDevelopmentBase = "http://127.0.0.1:18115/";
    public const string ProductionBase = "https://dysk.school.example/talnevio-app/api/v1/auth/";

    /// <summary>
    /// Only the public and local-development bases pass here, and null or relative URIs are
    /// rejected.
    /// </summary>
    public static bool IsAllowed(Uri? uri) =>
        uri is not null && uri.IsAbsoluteUri && (
            uri.AbsoluteUri == PublicBase ||
            uri.AbsoluteUri == LocalDevelopmentBase);

    public static void Validate(Uri? uri, string errorCode)
    {
        // Validate also accepts the production base. Anything else throws ArgumentException with
        // the error code as its message.
        if (!IsAllowed(uri) && uri?.AbsoluteUri != ProductionBase)
            throw new ArgumentException(errorCode, nameof(uri));
    }
}
