/*
 * Turns an HTTPS group-drive address on one fixed host into a WebDAV UNC path ending in the
 * numeric drive id, picking the dev or normal share from the channel flag. For example,
 * .../dav/42/ becomes \\dysk.school.example@SSL\DavWWWRoot\talnevio-app\group-drive\dav\42.
 */
using System.Globalization;

namespace TalneVio.App.Core;

public static class GroupDrivePath
{
    public static bool TryCreateUnc(
        string url,
        bool developmentChannel,
        out string path)
    {
        path = string.Empty;
        // Any credentials, query, fragment or non-default port rejects the URL; path stays empty
        // on every false return.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            parsed.Host != "dysk.school.example" ||
            !parsed.IsDefaultPort ||
            parsed.UserInfo.Length != 0 ||
            parsed.Query.Length != 0 ||
            parsed.Fragment.Length != 0)
            return false;

        var prefix = developmentChannel
            ? "/talnevio-app/group-drive/dev/dav/"
            : "/talnevio-app/group-drive/dav/";
        if (!parsed.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal) ||
            !parsed.AbsolutePath.EndsWith("/", StringComparison.Ordinal) ||
            parsed.AbsolutePath.Length <= prefix.Length)
            return false;
        // Takes the text between the prefix and the trailing slash; a deeper path such as
        // .../dav/4/2/ yields "4/2" and fails parsing.
        var raw = parsed.AbsolutePath[prefix.Length..^1];
        // NumberStyles.None and the round-trip comparison reject signs, spaces and leading zeros,
        // so "0042" fails while "42" passes.
        if (!long.TryParse(raw, NumberStyles.None,
                CultureInfo.InvariantCulture, out var id) ||
            id <= 0 ||
            raw != id.ToString(CultureInfo.InvariantCulture))
            return false;

        var share = developmentChannel
            ? "\\DavWWWRoot\\talnevio-app\\group-drive\\dev\\dav\\"
            : "\\DavWWWRoot\\talnevio-app\\group-drive\\dav\\";
        path = $"\\\\{parsed.Host}@SSL{share}{id}";
        return true;
    }
}
