/*
 * Exposes WebHeaderCollection's protected AddWithoutValidate, so headers can be added without the
 * collection's usual value checks.
 */
using System.Net;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.proxy 
{
//.net对webrequest对象做了内容不能包含空格的验证，导致wse无法设置包含空格的告警消息。这里提供了直接将空格内容加到WebHeaders的方法
    public class InheritWebHeaders : WebHeaderCollection
    {
        public void AddHeaderWithoutValidate(string name, string value)
        {
            this.AddWithoutValidate(name, value);
        }
    }
}
