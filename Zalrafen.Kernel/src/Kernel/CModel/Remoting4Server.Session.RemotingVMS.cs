/*
 * Handles GET and POST requests under a session's remoting path and turns each one into an
 * argument list for ProcessRequest. The request path, once unescaped, is the address. An optional
 * time-tag header is attached as a long, and the arguments come from the query string or from
 * multipart form fields. For three kinds of address, a GET without a query returns an HTML form
 * that posts back to the same URI, so a command can be tried from a browser. The method returns
 * true on every path, which marks the request as handled here.
 */
using System;
using System.Collections.Generic;
using Zalrafen.MachineService;
using Zalrafen.Network.HTTP;
using System.Threading.Tasks;
using Zalrafen.Network;
using Zalrafen.Kernel.Sys;
using System.Text;
using Zalrafen.Web;
using System.Linq;
using Zalrafen.Remoting4.Internal;
using Newtonsoft.Json.Linq;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        internal partial class Session
        {
            public partial class RemotingVMS : HTTP_Service
            {
                public override async Task<bool> PreProcessGet(HTTPHandler.RequestContext rc, StringBuilder sb)
                {
                    // The session root is requested without a trailing slash, so the client is
                    // redirected to the same URI with "/" appended and the connection is closed.
                    if (rc.subUri.AbsolutePath == "/" && !rc.uri.AbsolutePath.EndsWith("/"))
                    {
                        rc.connection.SendAndClose(new ArraySegment<byte>(Encoding.UTF8.GetBytes(rc.ResponseHeader.GetResponse_TemporaryRedirect(rc.uri.ToString() + "/", null).ToString())));
                        return true;
                    }
                    var address = Uri.UnescapeDataString(rc.subUri.AbsolutePath);

                    long? timeTag = null;
                    {
                        string tt;
                        // A missing or non-numeric time-tag header leaves timeTag null; no error
                        // is reported.
                        if (rc.RequestHeader.fields.TryGetValue(ZalrafenHTTPHeaderFields.Remoting4_Timetag, out tt))
                        {
                            long ttl;
                            if (long.TryParse(tt, out ttl)) timeTag = ttl;
                        }
                    }

                    if (rc.method == "GET")
                    {
                        // These form pages apply only when there is no query; a GET with
                        // parameters goes on to run the request directly.
                        if (rc.subUri.Query == "" && CUE.IsMatch(address))
                        {
                            var FORM = @"<form action=""{0}"" method=""post"" enctype=""multipart/form-data"">
<p>Options<br>
 <input type""text"" name=""options"" cols=""1"" value=""0""/> Flags: 1 = JumpOut, 2 = JumpIn, 4 = Deactivate
</p>
<p>Data<br>
 <textarea name=""data"" cols=""120"" rows=""20""></textarea>
</p>
<p>ID<br>
 <input name=""id"" size=""40"" value=""{1}""/> (GUID)
</p>
<input type=""submit"" value=""Execute"" />
</form>
";
                            rc.ResponseHeader.GetResponse_OK_HTML(sb).Append(string.Format(FORM, System.Net.WebUtility.HtmlEncode(rc.uri.ToString()), Guid.NewGuid()));
                            return true;
                        }

                        if (rc.subUri.Query == "" && PLAY.IsMatch(address))
                        {
                            var FORM = @"<form action=""{0}"" method=""post"" enctype=""multipart/form-data"">
<p>Options<br>
 <input type""text"" name=""options"" cols=""1"" value=""0""/> Flags: 1 = JumpOut, 2 = JumpIn, 4 = Deactivate
</p>
<p>Data<br>
 <textarea name=""data"" cols=""120"" rows=""20""></textarea>
</p>
<input type=""submit"" value=""Execute"" />
</form>
";
                            rc.ResponseHeader.GetResponse_OK_HTML(sb).Append(string.Format(FORM, System.Net.WebUtility.HtmlEncode(rc.uri.ToString()), Guid.NewGuid()));
                            return true;
                        }

                        if (rc.subUri.Query == "" && CMD.Equals(address, StringComparison.InvariantCultureIgnoreCase))
                        {
                            var FORM = @"<form action=""{0}"" method=""post"" enctype=""multipart/form-data"">
<p>JSON Data<br>
 <textarea name=""data"" cols=""120"" rows=""20""></textarea>
</p>
<input type=""submit"" value=""Execute"" />
</form>
";
                            rc.ResponseHeader.GetResponse_OK_HTML(sb).Append(string.Format(FORM, System.Net.WebUtility.HtmlEncode(rc.uri.ToString()), Guid.NewGuid()));
                            return true;
                        }

                        // The query is split on "&", each part is unescaped, and empty parts are
                        // dropped, with "1" always placed first. For example, "?x=5&&y" gives
                        // ["1", "x=5", "y"]. Uri.UnescapeDataString leaves "+" as it is.
                        var args = rc.subUri.Query == "" ? new[] { "1" }
                            : ("1&" + rc.subUri.Query.TrimStart('?')).Split('&')
                                .Select(tok => Uri.UnescapeDataString(tok))
                                .Where(s => s.Length > 0)
                                .ToArray();
                        await ProcessRequest(rc, sb, args, address, timeTag);
                        return true;
                    }
                    if (rc.method == "POST")
                    {
                        // As with GET, "1" comes first, followed by one entry for each form part
                        // in the order received.
                        var formArgs = new List<string>() { "1" };
                        var MS = new Zalrafen.Network.HTTP.Handler.MultipartStorage();

                        await MS.ReceiveAsync(rc, sb,
                            (header, bytes, final) =>
                            {
                                // Returning false for the final chunk stops collecting; every
                                // other chunk is decoded as UTF-8, unescaped and added as one
                                // argument.
                                if (final) return false;
                                formArgs.Add(Uri.UnescapeDataString(System.Text.Encoding.UTF8.GetString(bytes.Array, bytes.Offset, bytes.Count)));
                                return true;
                            },
                            (rct, sbt) => ProcessRequest(rct, sbt, formArgs.ToArray(), address, timeTag).ContinueWith(t => t.Result));
                        return true;
                    }
                    // Methods other than GET and POST get a 400 reply and are still reported as
                    // handled.
                    rc.ResponseHeader.GetResponse_BadRequest(sb).Append("only GET and POST supported");
                    return true;
                }
            }
        }
    }
}
