/*
 * Creates, stops and starts IIS sites through Microsoft.Web.Administration. Each method opens its
 * own ServerManager in a using declaration, makes one change, saves it with CommitChanges and
 * disposes the manager on return. Results come back as strings instead of exceptions: "OK" on
 * success, otherwise "ERR:" followed by the exception message or a fixed text.
 */
using System;
using Microsoft.Web.Administration;

namespace PridaRen
{
    public static class IIS
    {
        public static string IIS_CreateSite(string siteName, string path, int port)
        {
            try
            {
                using ServerManager serverMgr = new ServerManager();
                serverMgr.Sites.Add(siteName, path, port);
                serverMgr.CommitChanges();

                return "OK";
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }
        public static string IIS_StopSite(string siteName)
        {
            try
            {
                using ServerManager serverMgr = new ServerManager();
                Site site = serverMgr.Sites[siteName];
                // A site that exists but is not Started also reaches the else branch and gets the
                // same text as a missing one. A Stop call that throws is caught below instead.
                if (site != null && site.State == ObjectState.Started)
                {
                    site.Stop();
                    serverMgr.CommitChanges();
                    return "OK";
                }
                else
                    return "ERR:Site inexistant";
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }
        public static string IIS_StartSite(string siteName)
        {
            try
            {
                using ServerManager serverMgr = new ServerManager();
                Site site = serverMgr.Sites[siteName];
                // The state test mirrors IIS_StopSite, so a site that is already running returns
                // the else text.
                if (site != null && site.State == ObjectState.Stopped)
                {
                    site.Start();
                    serverMgr.CommitChanges();
                    return "OK";
                }
                else
                    return "ERR:Site inexistant";
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }
    }
}
