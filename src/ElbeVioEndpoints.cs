/*
 * Rewrites web addresses that point at the old portal host so they point at the current site host,
 * walking nested dictionaries and lists in place. MigrateData replaces each of its values with the
 * result of MigrateValue. MigrateValue sends strings to MigrateUrl, recurses into dictionaries and
 * writable lists, and returns any other value unchanged. The dictionary passed in is changed and
 * then returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal static class ElbeVioEndpoints
{
    public const string SiteHost = "care-portal.example";
    public const string ApiBase = "https://care-portal.example/api/v1";

    public static string MigrateUrl(string value)
    {
        Uri uri;
        // Strings that are not absolute URIs, such as plain text or relative paths, come back
        // unchanged, so any string value can pass through here.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
        {
            return value;
        }
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return value;
        }
        // Only these two hosts are rewritten, compared case-insensitively; every other host is
        // returned as it was.
        if (!uri.Host.Equals("legacy-portal.example", StringComparison.OrdinalIgnoreCase) &&
            !uri.Host.Equals("www.legacy-portal.example", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }
        UriBuilder builder = new UriBuilder(uri);
        builder.Scheme = Uri.UriSchemeHttps;
        builder.Host = SiteHost;
        builder.Port = -1;
        return builder.Uri.AbsoluteUri;
    }

    public static Dictionary<string, object> MigrateData(Dictionary<string, object> data)
    {
        if (data == null)
        {
            return null;
        }
        // The keys are copied first because assigning through the indexer while enumerating
        // data.Keys would invalidate the enumerator.
        foreach (string key in new List<string>(data.Keys))
        {
            data[key] = MigrateValue(data[key]);
        }
        return data;
    }

    private static object MigrateValue(object value)
    {
        string text = value as string;
        if (text != null)
        {
            return MigrateUrl(text);
        }
        Dictionary<string, object> dictionary = value as Dictionary<string, object>;
        if (dictionary != null)
        {
            return MigrateData(dictionary);
        }
        IList list = value as IList;
        // Read-only lists are left untouched rather than rebuilt, so their
        // strings keep the old address.
        if (list != null && !list.IsReadOnly)
        {
            for (int index = 0; index < list.Count; index++)
            {
                // Elements are replaced in place, and a nested list or dictionary stays the same
                // object after its own contents change.
                list[index] = MigrateValue(list[index]);
            }
        }
        return value;
    }
}
