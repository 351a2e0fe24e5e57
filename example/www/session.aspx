<%@ Page Language="C#" %>
<%@ Import Namespace="vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage" %>
<%@ Import Namespace="vs.com.dalbero.evdalor.telrerel.dci.wse.Helper" %>
<%
    // SessionFactory and ProxyHelper are the main domain's, handed on by HttpListenerWrapper.
    SessionEntity se = SessionFactory.getInstance().createSessionEntity(Request.UserHostAddress, "guest", "");
    SessionEntity seChecked = SessionAuthentication.getInstance().checkAuthentication(se.SessionID);
    Response.ContentType = "text/plain";
    Response.Write("session " + seChecked.SessionID + " of " + seChecked.UserName + "\n");
    Response.Write("sessions: " + SQLServiceDemoHelper.GetOnlineCount() + "\n");
    Response.Write("departments: " + SQLServiceDemoHelper.GetBu().Tables[0].Rows.Count + "\n");
%>
