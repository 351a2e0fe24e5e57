/*
 * Wraps an ASP.NET HttpContext's request and response in MarshalByRefObject proxies, so code in
 * another AppDomain can read the live request and write the response by reference through
 * remoting. HttpContextProxy builds one request proxy and one response proxy from the same context
 * at construction and hands out those two objects. The request proxy exposes the URL, headers,
 * method and a body that is read once and cached. The response proxy forwards status, headers,
 * content type, writes and End to the underlying HttpResponse.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;


/// <summary>
/// Service WSE Engine helper，provide access session of  Enterprise Architecture Service Bus (EASB).
/// <para />
/// Service WSE 引擎辅助类，提供企业服务总线 (EASB) 的基本会话服务。
/// </summary>
namespace vs.com.dalbero.evdalor.telrerel.dci.wse.proxy
{
    /// <summary>
    /// About HttpContext
    /// </summary>
    public class HttpContextProxy : MarshalByRefObject
    {


        /// <summary>
        /// http请求信息
        /// </summary>
        private HttpRequestProxy m_request;



        /// <summary>
        /// http响应信息
        /// </summary>
        private HttpResponseProxy m_response;



        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="hc">web应用程序请求上下文</param>
        public HttpContextProxy(HttpContext hc)
        {
            // Both proxies keep references taken from hc here, so they stay tied to this one
            // request.
            m_request = new HttpRequestProxy(hc);
            m_response = new HttpResponseProxy(hc);
        }



        /// <summary>
        /// 获取http请求信息
        /// </summary>
        public HttpRequestProxy Request
        {
            get { return m_request; }
        }


        /// <summary>
        /// 获取http响应信息
        /// </summary>
        public HttpResponseProxy Response
        {
            get { return m_response; }
        }
    }








    /// <summary>
    /// About HttpRequest
    /// </summary>
    public class HttpRequestProxy : MarshalByRefObject
    {


        private HttpRequest m_hr;

        /// <summary>
        /// The empty string marks the body as not yet read; Body fills it on first access.
        /// </summary>
        private string m_body = "";


        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="hc">web应用程序请求上下文</param>
        public HttpRequestProxy(HttpContext hc)
        {
            m_hr = hc.Request;
        }




        /// <summary>
        /// http请求的资源标识
        /// </summary>
        public string URI
        {
            // OriginalString gives the URL text as passed to the Uri constructor, without the
            // unescaping ToString can apply.
            get { return m_hr.Url.OriginalString; }
        }




        /// <summary>
        /// 请求Http的客户端的ip
        /// </summary>
        public string UserHostAddress
        {
            get { return m_hr.UserHostAddress; }
        }

        public string PathInfo
        {
            get
            {
                return m_hr.PathInfo;
            }
        }

        public string MethodType
        {
            get
            {
                return m_hr.RequestType;
            }
        }

        public string ContentType
        {
            get
            {
                return m_hr.ContentType;
            }
        }

        public Uri Url
        {
            get
            {
                return m_hr.Url;
            }
        }



        /// <summary>
        /// http请求的头部信息
        /// </summary>

        public NameValueCollection Headers
        {
            get
            {
                return m_hr.Headers;
            }
        }

       

        public bool ContainsHeader(string key)
        {

            // NameValueCollection returns null for an absent name, so a header sent with an empty
            // value still counts as present; request header lookup ignores case.
            string value = m_hr.Headers[key];
            if (value == null)
            {
                return false;
            }
            return true;
        }

        public string[] HeaderAllKeys {

            get {
                return m_hr.Headers.AllKeys;
            }
       
        }


        /// <summary>
        /// http请求正文
        /// </summary>
        public string Body
        {

            get
            {
                if (m_body == "")
                {
                    // GetBufferlessInputStream reads the raw body without ASP.NET buffering it,
                    // and the text is kept in m_body so later gets do not read the stream again.
                    // StreamReader decodes as UTF-8 unless a byte-order mark indicates another
                    // encoding.
                    StreamReader sr = new StreamReader(m_hr.GetBufferlessInputStream());
                    m_body = sr.ReadToEnd();
                }

                return m_body;
            }

        }
    }


    /// <summary>
    /// About HttpResponse
    /// </summary>
    public class HttpResponseProxy : MarshalByRefObject
    {

        private HttpResponse m_hr;


        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="hc">web应用程序请求上下文</param>
        public HttpResponseProxy(HttpContext hc)
        {
            m_hr=hc.Response;
           
        }

        //添加返回的状态值
        public void StatusCode(int code)
        {
            // Sets the response status, e.g. 404; it is a method, although named like a property.
            m_hr.StatusCode = code;
        }


        public bool ContainsHeader(string key)
        {
            // Uses the same rule as the request side: a null value means absent, and an empty
            // value counts as present.
            string value = m_hr.Headers[key];
            if (value == null)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// HttpResponse.AddHeader appends rather than replaces, so two calls with one key can emit
        /// the header twice.
        /// </summary>
        public void AddHeader(string key, string value)
        {
            // http://msdn.microsoft.com/zh-cn/library/zw4w595w.aspx
            m_hr.AddHeader(key, value);
        }

        public void ClearContent()
        {
            // Discards buffered body output while keeping the headers already set.
            m_hr.ClearContent();
        }

        public void End()
        {
            // HttpResponse.End sends buffered output and stops the request, normally by throwing
            // ThreadAbortException, so caller code after End does not run.
            m_hr.End();
        }

        /// <summary>
        /// Call Write() when you need write result to resonpse
        /// <para />
        /// 需要写入返回结果时请调用Write()
        /// </summary>
        /// <param name="msg">写入http响应正文的信息</param>
        /// 

        public void Write(string msg)
        {
            m_hr.Write(msg);
        }




        /// <summary>
        /// 设置http响应的ContentType
        /// </summary>
        public void ContentType(string type)
        {
            // Sets the response media type, e.g. "application/json"; like StatusCode, it is a
            // method rather than a property.
            m_hr.ContentType = type;
        }

    }
}
