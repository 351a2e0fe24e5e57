/*
 * Contract for a handler that processes one request passed as an HttpContextProxy.
 */
using vs.com.dalbero.evdalor.telrerel.dci.wse.proxy;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.itf
{
    public interface IHTTPHandler
    {
        void ProcessRequest(HttpContextProxy hc);
    }
}
