/*
 * Turns block list text into filters and checks web requests against them. GetListInfo reads a
 * list's header comments, and AddList reads the remaining lines. Parse splits each line into the
 * "@@" exception mark, its "$" options and its pattern, and ToRegex compiles that pattern into a
 * regular expression. The filters list is shared between AddList and CheckRequest, and both take
 * its lock, so a list can be added while requests are being checked. CheckRequest lets a request
 * through when any exception filter applies to it, and otherwise blocks it when any other filter
 * applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalrafen.Kernel.CEF
{
    /// <summary>
    /// Filters the web browser's requests by block lists in the Adblock Plus format: "!" lines are
    /// comments (with the list's "Expires" and "Redirect" fields), "@@" starts an exception,
    /// "||" anchors at a domain, "|" at the start or end of the address, "^" stands for a
    /// separator and "*" for anything; "$" gives options (request types, "third-party",
    /// "domain=", "match-case"). Element hiding rules ("##") concern pages, not requests, and are
    /// skipped.
    /// </summary>
    public class AdBlocker
    {
        /// <summary>The kinds of request a filter option can name.</summary>
        public enum RequestType
        {
            /// <summary>
            /// Other is also the value TryGetType hands back for an option it does not know.
            /// </summary>
            Other,
            Script,
            Image,
            Stylesheet,
            Object,
            Object_Subrequest,
            Subdocument,
            Document,
            XmlHttpRequest,
            Ping,
        }

        /// <summary>What a list's header says about the list.</summary>
        public class ListInfo
        {
            /// <summary>Whether the list starts with its "[Adblock ...]" header.</summary>
            public bool Valid;
            /// <summary>How long a downloaded copy stays fresh; zero when the list does not say.</summary>
            public TimeSpan Expires;
            /// <summary>The address the list moved to, if it says so.</summary>
            public string Redirect;
        }

        /// <summary>
        /// One parsed filter line. Each constraint that is null or unset does not restrict the
        /// filter.
        /// </summary>
        class Filter
        {
            public Regex Pattern;
            public bool Exception;
            public HashSet<RequestType> Types;
            /// <summary>
            /// True when the type options were written with "~", so Types lists the request types
            /// the filter skips rather than the ones it covers.
            /// </summary>
            public bool ExcludeTypes;
            /// <summary>
            /// Null without a third-party option; false for "~third-party", which limits the filter
            /// to requests from the page's own site.
            /// </summary>
            public bool? ThirdParty;
            public List<string> Domains, NotDomains;
        }

        readonly List<Filter> filters = new List<Filter>();

        /// <summary>Reads the header comments of a list (the reader is left after them).</summary>
        public static ListInfo GetListInfo(TextReader reader)
        {
            var info = new ListInfo();
            string line = reader.ReadLine();
            if (line == null) return info;
            info.Valid = line.TrimStart().StartsWith("[Adblock", StringComparison.OrdinalIgnoreCase);
            if (info.Valid) line = reader.ReadLine();
            for (; line != null && line.StartsWith("!"); line = reader.ReadLine())
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                // For "! Expires: 4 days" the key is "Expires" and the value is "4 days".
                string key = line.Substring(1, colon - 1).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (key.Equals("Expires", StringComparison.OrdinalIgnoreCase))
                {
                    var m = Regex.Match(value, @"^(\d+)\s*(\w+)");
                    if (m.Success)
                    {
                        // "12 hours" gives twelve hours. Any other unit, such as "4 days" or "4
                        // d", counts as days.
                        int n = int.Parse(m.Groups[1].Value);
                        info.Expires = m.Groups[2].Value.StartsWith("h", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromHours(n) : TimeSpan.FromDays(n);
                    }
                }
                else if (key.Equals("Redirect", StringComparison.OrdinalIgnoreCase))
                    info.Redirect = value;
            }
            return info;
        }

        /// <summary>Adds the request filters of a list.</summary>
        public void AddList(TextReader reader)
        {
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                line = line.Trim();
                // Skips blank lines, comments, the "[...]" header and the element hiding rules,
                // which have no effect on requests.
                if (line.Length == 0 || line.StartsWith("!") || line.StartsWith("[") || line.Contains("##") || line.Contains("#@#") || line.Contains("#?#"))
                    continue;
                var f = Parse(line);
                if (f != null)
                    lock (filters)
                        filters.Add(f);
            }
        }

        static Filter Parse(string text)
        {
            var f = new Filter();
            if (text.StartsWith("@@"))
            {
                f.Exception = true;
                text = text.Substring(2);
            }
            bool matchCase = false;
            // The last "$" is taken so that a "$" earlier in the pattern stays part of it. A
            // "/.../" filter keeps its "$", because there it is a regex anchor.
            int dollar = text.LastIndexOf('$');
            if (dollar >= 0 && !text.StartsWith("/"))
            {
                foreach (var option in text.Substring(dollar + 1).Split(','))
                {
                    var o = option.Trim().ToLowerInvariant();
                    bool not = o.StartsWith("~");
                    if (not) o = o.Substring(1);
                    if (o == "third-party") f.ThirdParty = !not;
                    else if (o == "match-case") matchCase = true;
                    else if (o.StartsWith("domain="))
                    {
                        foreach (var d in o.Substring(7).Split('|'))
                        {
                            // "domain=a|~b" limits the filter to pages on a and leaves out pages
                            // on b.
                            if (d.StartsWith("~")) (f.NotDomains ?? (f.NotDomains = new List<string>())).Add(d.Substring(1));
                            else if (d.Length > 0) (f.Domains ?? (f.Domains = new List<string>())).Add(d);
                        }
                    }
                    else
                    {
                        RequestType t;
                        // An unknown option is dropped, and the filter is still added without that
                        // constraint.
                        if (!TryGetType(o, out t)) continue;
                        // ExcludeTypes is taken from the first type option only. With
                        // "~script,~image" both types are excluded.
                        if (f.Types == null) { f.Types = new HashSet<RequestType>(); f.ExcludeTypes = not; }
                        f.Types.Add(t);
                    }
                }
                text = text.Substring(0, dollar);
            }
            // A line made only of options has no pattern and yields no filter.
            if (text.Length == 0) return null;
            try
            {
                f.Pattern = new Regex(ToRegex(text), RegexOptions.CultureInvariant | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase));
            }
            catch (ArgumentException)
            {
                // A "/.../" filter whose text is not a valid regular expression is dropped.
                return null;
            }
            return f;
        }

        static bool TryGetType(string option, out RequestType type)
        {
            switch (option)
            {
                case "script": type = RequestType.Script; return true;
                case "image": type = RequestType.Image; return true;
                case "stylesheet": type = RequestType.Stylesheet; return true;
                case "object": type = RequestType.Object; return true;
                case "object-subrequest": type = RequestType.Object_Subrequest; return true;
                case "subdocument": type = RequestType.Subdocument; return true;
                case "document": type = RequestType.Document; return true;
                case "xmlhttprequest": type = RequestType.XmlHttpRequest; return true;
                case "ping": type = RequestType.Ping; return true;
                case "other": type = RequestType.Other; return true;
                default: type = RequestType.Other; return false;
            }
        }

        /// <summary>The filter text as a regular expression ("/.../" is one already).</summary>
        static string ToRegex(string text)
        {
            // "/ab+/" becomes "ab+". The length check keeps "//" from being read as an empty
            // expression.
            if (text.Length > 2 && text.StartsWith("/") && text.EndsWith("/"))
                return text.Substring(1, text.Length - 2);
            var sb = new System.Text.StringBuilder();
            int i = 0, end = text.Length;
            if (text.StartsWith("||")) { sb.Append(@"^[a-z][a-z0-9+.-]*://([^/?#]*\.)?"); i = 2; }
            else if (text.StartsWith("|")) { sb.Append("^"); i = 1; }
            // The end > i test stops a lone "|" from counting as both anchors. For "|", i is 1 and
            // end is 1, so the end anchor is not applied.
            bool anchorEnd = end > i && text[end - 1] == '|';
            if (anchorEnd) end--;
            for (; i < end; i++)
            {
                char c = text[i];
                if (c == '*') sb.Append(".*");
                else if (c == '^') sb.Append(@"(?:[^\w.%-]|$)");
                else sb.Append(Regex.Escape(c.ToString()));
            }
            if (anchorEnd) sb.Append("$");
            return sb.ToString();
        }

        static string Host(string url)
        {
            Uri u;
            // Lowercased so that host comparisons ignore case. The result is empty when the text
            // is not an absolute address.
            return url != null && Uri.TryCreate(url, UriKind.Absolute, out u) ? u.Host.ToLowerInvariant() : "";
        }

        static bool OnDomain(string host, string domain)
        {
            // "a.b.c" lies on "b.c", but "xb.c" does not, because the suffix must follow a dot.
            return host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
        }

        static bool Applies(Filter f, string url, string host, string refHost, RequestType type)
        {
            // With an include list, a missing type gives false == false and the filter is
            // rejected. With an exclude list, a listed type gives true == true and the filter is
            // rejected too.
            if (f.Types != null && f.Types.Contains(type) == f.ExcludeTypes) return false;
            // Without a referrer host, third-party cannot be decided and the option is ignored.
            if (f.ThirdParty.HasValue && refHost.Length > 0)
            {
                // A request counts as third-party only when neither host lies on the other's
                // domain.
                bool third = !(OnDomain(host, refHost) || OnDomain(refHost, host));
                if (third != f.ThirdParty.Value) return false;
            }
            // A filter with domain= never applies when there is no referrer host, since an empty
            // host lies on no domain.
            if (f.Domains != null && !f.Domains.Exists(d => OnDomain(refHost, d))) return false;
            if (f.NotDomains != null && f.NotDomains.Exists(d => OnDomain(refHost, d))) return false;
            return f.Pattern.IsMatch(url);
        }

        /// <summary>
        /// Whether the request may be loaded: false when a filter blocks it and no exception
        /// filter lets it through.
        /// </summary>
        public bool CheckRequest(string url, string referrer, RequestType type)
        {
            // Requests without an address are always allowed.
            if (string.IsNullOrEmpty(url)) return true;
            string host = Host(url), refHost = Host(referrer);
            bool blocked = false;
            lock (filters)
            {
                foreach (var f in filters)
                {
                    if (!Applies(f, url, host, refHost, type)) continue;
                    // An applying exception wins at once, even over block filters met earlier in
                    // the list.
                    if (f.Exception) return true;
                    blocked = true;
                }
            }
            return !blocked;
        }
    }
}
