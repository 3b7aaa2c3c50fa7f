/*
 * Provides static string helpers for the app's HTML pages. They load an embedded page and fill its
 * placeholders, join paths, split URLs into path, query and hash, and read, add or remove a
 * link_title query parameter. addTitleToUrl parses markup with HtmlAgilityPack, works out a title
 * for each anchor and writes it into the href query. It uses the local HttpUtility pair
 * ParseQueryString and ConvertToString, which RemoveQueryStringByKey also uses, and
 * getTitleFromUrl reads the value back. No state is shared between calls.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace midafen
{
    public static class HtmlHelper
    {
        /// <summary>
        /// Reads the whole manifest resource from the assembly that defines App. If no resource has
        /// that exact name, the stream is null and the StreamReader constructor throws.
        /// </summary>
        public static string GetHtmlFromResource(string resourcename)
        {
            Stream stream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream(resourcename);
            string text = "";
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            string JS_LIBRARY_PATH = "script/pelsabex/lib.min.js";
            // Each Replace substitutes every occurrence, and the color values are read from
            // ConstantsService on every call.
            return text.Replace("###MAINCOLOR###", ConstantsService.GetConstant("MAIN_COLOR")).Replace("###SECONDARYCOLOR###", ConstantsService.GetConstant("SECONDARY_COLOR")).Replace("###JQUERY###", JS_LIBRARY_PATH);
        }

        public static string FixJsCssLinks(string html)
        {
            return "";
        }

        /// <summary>
        /// Splitting with StringSplitOptions.None keeps empty entries, so "a\n\nb" gives "a", ""
        /// and "b", and a trailing newline adds a final empty string.
        /// </summary>
        public static string[] Lines(string source)
        {
            return source.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Only one leading slash is stripped, so "//x" becomes "/x".
        /// </summary>
        public static string removeforwardslash(string path)
        {
            string result = path;
            if (path.StartsWith("/", System.StringComparison.CurrentCulture))
            {
                result = path.Substring(1, path.Length - 1);
            }
            return result;
        }

        /// <summary>
        /// Joins the parts with exactly one slash when at most one side has a slash at the join:
        /// "a"+"b" and "a/"+"/b" both give "a/b", but "a/"+"//b" gives "a//b".
        /// </summary>
        public static string combinepath(string path1, string path2)
        {
            string result = "";
            if (!path1.EndsWith("/", System.StringComparison.CurrentCulture) && path2.StartsWith("/", System.StringComparison.CurrentCulture))
            {
                result = path1 + path2;
            }
            else if (!path1.EndsWith("/", System.StringComparison.CurrentCulture) && !path2.StartsWith("/", System.StringComparison.CurrentCulture))
            {
                result = path1 + "/" + path2;
            }
            else if (path1.EndsWith("/", System.StringComparison.CurrentCulture) && path2.StartsWith("/", System.StringComparison.CurrentCulture))
            {
                result = path1 + removeforwardslash(path2);
            }
            else if (path1.EndsWith("/", System.StringComparison.CurrentCulture) && !path2.StartsWith("/", System.StringComparison.CurrentCulture))
            {
                result = path1 + path2;
            }
            else
            {
                result = path1 + path2;
            }
            return result;
        }

        /// <summary>
        /// The match is case-sensitive, so "a.PNG" is false. Anything starting with "http" is
        /// false, and so is "a.png?x=1" because the query hides the extension.
        /// </summary>
        public static bool isImage(string url)
        {
            bool result = false;
            if ((!url.StartsWith("http", System.StringComparison.CurrentCulture)) &&
                (url.EndsWith(".png", System.StringComparison.CurrentCulture) ||
                url.EndsWith(".jpg", System.StringComparison.CurrentCulture) ||
                url.EndsWith(".jpeg", System.StringComparison.CurrentCulture))
                )
            {
                result = true;
            }
            return result;
        }

        public static string GetRelativePath(string url)
        {
            string result = url;
            if (url.StartsWith("file:///", System.StringComparison.CurrentCulture))
            {
                result = url.Replace("file:///", "/");
            }
            if (url.StartsWith("http", System.StringComparison.CurrentCulture))
            {
                result = url;
            }
            return result;
        }

        /// <summary>
        /// The result keeps its leading marker and everything after it, so "p?a=1#h" gives
        /// "?a=1#h". It is "" when the URL has neither "?" nor "#".
        /// </summary>
        public static string GetUrlParam(string url)
        {
            string result = "";
            if (url.Contains("?"))
            {
                result = url.Substring(url.IndexOf("?", System.StringComparison.CurrentCulture));
            }
            else if (url.Contains("#"))
            {
                result = url.Substring(url.IndexOf("#", System.StringComparison.CurrentCulture));
            }
            return result;
        }


        public static string GetUrlHash(string url)
        {
            string result = "";
            if (url.Contains("#"))
            {
                // For "p?a#h" this gives "#h".
                result = url.Substring(url.IndexOf("#", System.StringComparison.CurrentCulture));
            }
            return result;
        }

        public static string GetUrlWithoutExtra(string url)
        {
            string result = "";
            if (url.Contains("?"))
            {
                // The split is on "?" whenever one exists, so "p#h?x" gives "p#h".
                result = url.Split('?')[0];
            }
            else if (url.Contains("#"))
            {
                result = url.Split('#')[0];
            }
            return result;
        }

        public static string GetUrlPath(string url)
        {
            if (url.Contains("#"))
            {
                url = url.Split('#')[0];
            }
            if (url.EndsWith("/", System.StringComparison.CurrentCulture))
            {
                url = url.Substring(0, (url.Length - 1));
            }
            Uri uri = new System.Uri(url);
            string result = uri.LocalPath;
            if (result.Contains("?"))
            {
                result = result.Split('?')[0];
            }
            return result;
        }

        public static string RemoveQueryStringByKey(string url, string key)
        {
            if (url.Contains("?"))
            {
                // A repeated key keeps its last value. Pairs that are not exactly key=value are
                // dropped from the rebuilt query.
                System.Collections.Generic.Dictionary<string, string> pairs = HttpUtility.ParseQueryString(new Uri(url));
                // The key must match exactly, including case, and a missing key leaves the pairs
                // unchanged.
                pairs.Remove(key);
                string urlnoquerystring = url.Substring(0, url.IndexOf("?", System.StringComparison.CurrentCulture));
                if (pairs.Count > 0)
                {
                    return string.Format("{0}{1}", urlnoquerystring, HttpUtility.ConvertToString(pairs));
                }
                else
                {
                    return urlnoquerystring;
                }
            }
            return url;
        }

        public static string removeTitleFromUrl(string url)
        {
            return RemoveQueryStringByKey(url, "link_title");
        }

        /// <summary>
        /// Parses by hand instead of through Uri, so relative URLs work. Only the text between the
        /// first and second "?" is scanned, the key is trimmed and lower-cased, and the last match
        /// wins. WebUtility.UrlDecode also turns "+" into a space. The hash is not removed, so
        /// "p?link_title=Hi#x" gives "Hi#x".
        /// </summary>
        public static string getTitleFromUrl(string url)
        {
            string result = "";
            if (url.Contains("?"))
            {
                string[] querystring = url.Split('?');
                if (querystring.Length > 1)
                {
                    string query = querystring[1];
                    if (!string.IsNullOrEmpty(query))
                    {
                        string[] queries = query.Split('&');
                        foreach (string q in queries)
                        {
                            if (q.Contains("="))
                            {
                                string[] keyval = q.Split('=');
                                if (keyval.Length > 1)
                                {
                                    string key = keyval[0];
                                    // Only the text between the first and second "=" is kept, so
                                    // "link_title=a=b" gives "a".
                                    string val = keyval[1];
                                    if (key.ToLower().Trim() == "link_title")
                                    {
                                        result = System.Net.WebUtility.UrlDecode(val);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false when any meta content contains both substrings and true otherwise,
        /// including pages with no meta tags. Because the test is a substring match,
        /// "maximum-scale=10" also counts.
        /// </summary>
        public static bool enableZoom(string html)
        {
            bool enableZoom = true;
            try
            {
                var doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(html);

                var metas = doc.DocumentNode.Descendants().Where(a => a.Name == "meta").ToList();
                foreach (var node in metas)
                {
                    if (node.HasAttributes)
                    {
                        string content = "";
                        if (node.Attributes["content"] != null)
                        {
                            content = node.Attributes["content"].Value;
                            if (content.Contains("maximum-scale=1") && content.Contains("initial-scale=1"))
                            {
                                enableZoom = false; ;
                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                throw ex;
            }
            return enableZoom;
        }

        public static string addTitleToUrl(string html, bool appendlocal = false)
        {
            string result = html;
            try
            {
                var doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(html);


                var links = doc.DocumentNode.Descendants().Where(a => a.Name == "a").ToList();
                foreach (var node in links)
                {
                    if (node.HasAttributes)
                    {
                        string href = "";
                        if (node.Attributes["href"] != null)
                        {
                            // Decoding turns "&amp;" into "&" so that the later query parsing sees
                            // real separators.
                            href = WebUtility.HtmlDecode(node.Attributes["href"].Value);
                            // Change onclick handler also!
                            if ((appendlocal) && (node.Attributes["onClick"] == null))
                            {
                                // With appendlocal and no existing onClick, href "#sec" gets
                                // onClick "location.hash='#sec';return false;", which sets the
                                // hash without default navigation. A bare "#" is skipped.
                                if (node.Attributes["href"].Value.StartsWith("#", System.StringComparison.CurrentCulture))
                                {
                                    if (node.Attributes["href"].Value.Length > 1)
                                    {
                                        node.Attributes.Add("onClick", "location.hash='" + node.Attributes["href"].Value + "';return false;");
                                    }
                                }
                            }
                        }

                        // The title attribute is preferred, then the trimmed inner text, and both
                        // are HTML-decoded.
                        string title = "";
                        if (node.Attributes["title"] != null)
                        {
                            title = WebUtility.HtmlDecode(node.Attributes["title"].Value.Trim());
                        }
                        else if (!string.IsNullOrEmpty(node.InnerText))
                        {
                            title = WebUtility.HtmlDecode(node.InnerText.Trim());
                        }
                        if (string.IsNullOrEmpty(title))
                        {
                            // The loop does not break, so the last descendant whose class contains
                            // "LinkText" wins, and a substring such as "MyLinkTextBox" also
                            // matches. Tabs and newlines are removed but the result is not
                            // trimmed.
                            foreach (var child in node.Descendants().ToList())
                            {
                                if (child.Attributes["class"] != null)
                                {
                                    if (child.Attributes["class"].Value.Contains("LinkText"))
                                    {
                                        title = child.InnerText.Replace("\t", "").Replace("\n", "");
                                    }
                                }
                            }
                            if (string.IsNullOrEmpty(title))
                            {
                                title = node.InnerText.Replace("\t", "").Replace("\n", "");
                            }
                            // Only titles from this fallback are cut at their first "#".
                            if (title.Contains("#"))
                            {
                                title = title.Split('#')[0].Trim();
                            }
                        }
                        if (!string.IsNullOrEmpty(href))
                        {
                            // The lower-cased prefix test skips tel: and mailto: links in any
                            // case. Hrefs that already contain "link_title" or the #BACK or
                            // #POPTOROOT markers are also left alone.
                            if ((!href.ToLower().StartsWith("tel", System.StringComparison.CurrentCulture)) && (!href.ToLower().StartsWith("mailto", System.StringComparison.CurrentCulture)))
                            {
                                if (!href.Contains("link_title"))
                                {
                                    if ((!href.Contains("#BACK")) && (!href.Contains("#POPTOROOT")))
                                    {
                                        if (!string.IsNullOrEmpty(title))
                                        {
                                            string anchor = "";
                                            if (href.Contains("#"))
                                            {
                                                // "page.html?a=1#s" splits into href "page.html?a=1"
                                                // and anchor "#s". An href that is only "#s" becomes
                                                // empty and is skipped below.
                                                anchor = href.Substring(href.IndexOf("#", System.StringComparison.CurrentCulture));
                                                href = href.Split('#')[0];
                                            }
                                            if (!string.IsNullOrEmpty(href))
                                            {
                                                try
                                                {
                                                    // UriBuilder is used only to read the query. The
                                                    // written href keeps the original text before "?",
                                                    // so relative paths survive. If parsing throws, that
                                                    // anchor keeps its href.
                                                    System.UriBuilder builder = new UriBuilder(href);
                                                    Dictionary<string, string> query = HttpUtility.ParseQueryString(builder.Uri);
                                                    // Example: with title "Home Page", "page.html?a=1#s"
                                                    // can become
                                                    // "page.html?a=1&link_title=Home%20Page#s". The
                                                    // order of the pairs follows the dictionary's
                                                    // enumeration.
                                                    query["link_title"] = title;
                                                    string queryString = HttpUtility.ConvertToString(query);
                                                    // The rebuilt query holds the existing pairs, so it replaces
                                                    // the href's own query.
                                                    node.Attributes["href"].Value = string.Format("{0}{1}{2}", href.Split('?')[0], queryString, anchor);
                                                }
                                                catch (Exception)
                                                {
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The result is the document serialized again, including the attributes changed
                // above.
                result = doc.DocumentNode.InnerHtml;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

    }
    public static class HttpUtility
    {

        /// <summary>
        /// Uri.Query starts with "?", which the Substring removes. An empty query yields a single
        /// empty piece that the Where filter drops, giving an empty dictionary. "+" is not turned
        /// into a space, and keys are case-sensitive.
        /// </summary>
        public static Dictionary<string, string> ParseQueryString(Uri uri)
        {
            // Keys and values are unescaped, and any pair that is not exactly key=value is
            // dropped. A repeated key keeps its last value.
            return uri.Query.Substring(uri.Query.IndexOf('?') + 1)
            .Split('&')
            .Select(o => o.Split('='))
            .Where(items => items.Count() == 2)
            .GroupBy(pair => Uri.UnescapeDataString(pair[0]))
            .ToDictionary(group => group.Key,
                          group => Uri.UnescapeDataString(group.Last()[1]));
        }

        /// <summary>
        /// Builds "?k=v&amp;k2=v2" with every key and value passed through EscapeDataString, so a
        /// space becomes "%20". An empty dictionary gives "" rather than "?".
        /// </summary>
        public static string ConvertToString(Dictionary<string, string> keypairs)
        {
            string result = "";
            if (keypairs.Count > 0)
            {
                //given key value pairs, so form the string
                System.Text.StringBuilder output = new StringBuilder();
                output.Append("?");
                foreach (KeyValuePair<String, String> kvPair in keypairs)
                {
                    // Once a pair has been written, the length is greater than the lone "?", so
                    // "&" goes only between pairs.
                    if (output.Length > 1)
                    {
                        output.Append("&");
                    }
                    output.AppendFormat("{0}={1}", Uri.EscapeDataString(kvPair.Key), Uri.EscapeDataString(kvPair.Value.ToString()));
                }
                result = output.ToString();
            }
            return result;
        }
    }
}
