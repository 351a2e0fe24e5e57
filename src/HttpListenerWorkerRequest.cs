/*
 * Adapts one HttpListenerContext to ASP.NET's HttpWorkerRequest so that HttpRuntime can run a page
 * or web service on a request that HttpListener accepted. The constructor splits the decoded URL
 * path into file path and path info once, and the request getters read everything else straight
 * from the listener's request. The Send methods write straight into the listener's response,
 * turning Content-Length and Content-Type into response properties rather than plain headers.
 * EndOfRequest closes that response, so it must come after every write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse
{
    /// <summary>
    /// Lets HttpRuntime.ProcessRequest answer a request taken from an HttpListener.
    /// </summary>
    public class HttpListenerWorkerRequest : HttpWorkerRequest
    {
        // "/svc.asmx/Method" is file path "/svc.asmx" and path info "/Method".
        private static readonly Regex m_rxPathInfo = new Regex(@"^(.*?/[^/]*\.[^/]*)(/.*)$");

        /// <summary>
        /// Holds both the request that is read and the response that is written; the response is
        /// closed in EndOfRequest, and nothing can be sent after that.
        /// </summary>
        private HttpListenerContext m_context;
        /// <summary>
        /// Virtual and physical roots are used only by MapPath.
        /// </summary>
        private string m_sVirtualDir;
        private string m_sPhysicalDir;
        /// <summary>
        /// Compared only in EndOfRequest, to decide whether to log the finished request.
        /// </summary>
        private DCILogLevel m_LogLevel;
        private string m_sPath;
        private string m_sFilePath;
        /// <summary>
        /// Stays empty when the path has no dotted segment followed by more path; for example
        /// "/session.aspx" does not match the pattern, so the file path is the whole path.
        /// </summary>
        private string m_sPathInfo = string.Empty;

        public HttpListenerWorkerRequest(HttpListenerContext context, string vdir, string pdir, DCILogLevel logLevel)
        {
            m_context = context;
            m_sVirtualDir = vdir;
            m_sPhysicalDir = pdir;
            m_LogLevel = logLevel;

            // Path, file path and path info are all decoded, so "/svc.asmx/Echo%20x" becomes
            // "/svc.asmx/Echo x"; both fields start as the whole path, and the match below may
            // narrow the file path.
            m_sPath = m_sFilePath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            // The lazy prefix makes the first dotted segment the file, so "/a/b.c/d.e/f" gives
            // file path "/a/b.c" and path info "/d.e/f".
            Match match = m_rxPathInfo.Match(m_sPath);
            if (match.Success)
            {
                m_sFilePath = match.Groups[1].Value;
                m_sPathInfo = match.Groups[2].Value;
            }
        }

        #region request
        public override string GetUriPath() { return m_sPath; }
        public override string GetFilePath() { return m_sFilePath; }
        public override string GetPathInfo() { return m_sPathInfo; }
        /// <summary>
        /// Uri.Query includes the leading '?', which HttpRuntime does not expect, so "?x=1" becomes
        /// "x=1"; an empty query stays empty.
        /// </summary>
        public override string GetQueryString() { return m_context.Request.Url.Query.TrimStart('?'); }
        public override string GetRawUrl() { return m_context.Request.RawUrl; }
        public override string GetHttpVerbName() { return m_context.Request.HttpMethod; }
        /// <summary>
        /// ProtocolVersion is a Version, so 1.1 gives "HTTP/1.1".
        /// </summary>
        public override string GetHttpVersion() { return "HTTP/" + m_context.Request.ProtocolVersion; }
        public override string GetLocalAddress() { return m_context.Request.LocalEndPoint.Address.ToString(); }
        public override int GetLocalPort() { return m_context.Request.LocalEndPoint.Port; }
        public override string GetRemoteAddress() { return m_context.Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return m_context.Request.RemoteEndPoint.Port; }

        public override string MapPath(string virtualPath)
        {
            // Example: with vdir "/app", "/app/bin/x.dll" becomes "/bin/x.dll". A path outside
            // vdir is kept whole. The leading slashes are trimmed so that Path.Combine does not
            // treat the rest as rooted and drop pdir.
            string sRelative = virtualPath.StartsWith(m_sVirtualDir) ? virtualPath.Substring(m_sVirtualDir.Length) : virtualPath;
            return Path.Combine(m_sPhysicalDir, sRelative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        public override string GetKnownRequestHeader(int index)
        {
            // The index is turned into the header name through HttpWorkerRequest's own table; a
            // header the client did not send gives null.
            return m_context.Request.Headers[GetKnownRequestHeaderName(index)];
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            var lstHeaders = new List<string[]>();
            foreach (string sName in m_context.Request.Headers.AllKeys)
            {
                // Only names without a known index (-1) go here, because the known ones are asked
                // for one by one through GetKnownRequestHeader.
                if (GetKnownRequestHeaderIndex(sName) == -1) lstHeaders.Add(new[] { sName, m_context.Request.Headers[sName] });
            }
            return lstHeaders.ToArray();
        }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            // Fills the buffer from its start and returns the count read, which is 0 once the body
            // is used up.
            return m_context.Request.InputStream.Read(buffer, 0, size);
        }
        #endregion

        #region response
        public override void SendStatus(int statusCode, string statusDescription)
        {
            m_context.Response.StatusCode = statusCode;
            m_context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Known headers take the same path as unknown ones, so Content-Length and Content-Type
            // get the same special handling.
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // HttpListener sends both Content-Length and chunked encoding if these are plain headers.
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)) m_context.Response.ContentLength64 = long.Parse(value);
            else if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) m_context.Response.ContentType = value;
            else m_context.Response.AppendHeader(name, value);
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            // There is no buffering here; every chunk goes straight to the listener's stream,
            // which is why FlushResponse has nothing to do.
            m_context.Response.OutputStream.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream fs = File.OpenRead(filename))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[64 * 1024];
                int iRead;
                // Copies in 64 KB pieces until length bytes are sent or the file ends early; for
                // example, length 100000 is sent as 65536 and then 34464 bytes.
                while (length > 0 && (iRead = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0)
                {
                    m_context.Response.OutputStream.Write(buffer, 0, iRead);
                    length -= iRead;
                }
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            throw new NotSupportedException();
        }

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            // WARN < STATE < DEBUG in the enum, so this line is written only when the configured
            // level is DEBUG; it goes to the console, not to IDCILog.
            if (DCILogLevel.DEBUG <= m_LogLevel) Console.Out.WriteLine("HttpListenerWorkerRequest.EndOfRequest(): {0} {1}: {2}", GetHttpVerbName(), GetRawUrl(), m_context.Response.StatusCode);
            m_context.Response.Close();
        }
        #endregion
    }
}
