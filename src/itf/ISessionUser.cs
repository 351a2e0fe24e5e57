/*
 * Contract for attaching a named resource group to a session entity, releasing its resources and
 * building a session ID string.
 */
namespace vs.com.dalbero.evdalor.telrerel.dci.wse.itf
{
    public interface ISessionUser
    {
        SessionManage.SessionEntity attachResource(SessionManage.SessionEntity seUsr, string sResGroup);
        void releaseSessionResource(SessionManage.SessionEntity seUsr);
        string decorateSessionID(SessionManage.SessionEntity seUsr);
    }
}
