/*
 * Builds requests for the camera endpoints under /cam on the given server and posts them: today's
 * quick-view records, the list of regular recording days, one day's regular records, pan/tilt/zoom
 * moves, and saving selected records to a path. Each request method forms an https URL from the
 * server's hostname and zendafenPort, fills a JSON body keyed by the camera's UID, posts it
 * through a ZendafenAPIRequest and hands the request back, with results going to the optional
 * callback. getURLOfRegularLinkID instead forms a playback URL from the shared active server, and
 * only when a camera is also active.
 */
using SyvoTra.Module.IPCamMgr;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static SyvoTra.Module.IPCamMgr.quickViewManager;
using SyvoTra.Model;

namespace SyvoTra.Module.httpAPI
{
    public partial class ZendafenAPI
    {

        /// <summary>
        /// 取當天CAM排程連結
        /// </summary>
        public static httpBaseRequest getQuickViewList(string camID,CommonClass.FCInfo info, httpBaseRequest.requestHandler callback= null)
        {
            string accessUrl = string.Format("https://{0}:{1}/cam/quickviewrecords",  info.hostname, info.zendafenPort);
            // Every request carries the server's zendafenToken; the URL is set just before post so
            // the request is complete when it is sent.
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken,callback);
            dynamic postBody = new JObject();
            postBody.UID = camID;
            postBody.StartTime = "1";
            // The range runs from the fixed value "1" to one day past now: if the current Unix
            // time is 1000000, EndTime is "1086400".
            postBody.EndTime = (TimeStamp.DateTimeToUnixTimeStamp(DateTime.Now) + 86400).ToString();

            request.accessUrl = accessUrl;
            request.post(postBody);
            return request;
        }


        /// <summary>
        /// Only the UID is sent, with no date range, unlike the two record queries.
        /// </summary>
        public static httpBaseRequest getRegularDayList(string camID, CommonClass.FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/cam/regulardate", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            dynamic postBody = new JObject();
            postBody.UID = camID;



            request.accessUrl = accessUrl;
            request.post(postBody);
            return request;
        }
        public static httpBaseRequest getRegularViewList(string camID,string dateST, CommonClass.FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/cam/regularrecords", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            dynamic postBody = new JObject();
            postBody.UID = camID;
            // dateST is sent exactly as given, with no check of its format.
            postBody.DateTime = dateST;




            request.accessUrl = accessUrl;
            request.post(postBody);
            return request;
        }

        /// <summary>
        /// 取得影像檔的完整URL，傳入影像檔的ID，例如
        /// http://172.16.1.19:4001/ipcam99/hobbyCam/20190418070000.mp4
        /// </summary>
        public static string getURLOfRegularLinkID(string id)
        {
            // Each failed check returns an empty string rather than throwing, so callers must test
            // for "". The active camera is checked but does not appear in the URL.
            if (id == null || "" == id)
                return "";
            if (serverInfoManager.instance.ActiveServer == null)
                return "";
            if (IPCamManager.Instance.activeCam == null)
                return "";
            FCInfo info = serverInfoManager.instance.ActiveServer;
            // Playback links use plain http on httpPort, not the https zendafenPort used by the API
            // calls, and take the ID as it is, without escaping.
            return string.Format("http://{0}:{1}/ipcam99/{2}",
              info.hostname, info.httpPort, id);
        }

        /// <summary>
        /// 啟用camID的攝影機並移動到特定視角
        /// </summary>
        public static httpBaseRequest setPTZ(PTZ ptz,string CamID, CommonClass.FCInfo info, httpBaseRequest.requestHandler callback = null)
        {

          
            string accessUrl = string.Format("https://{0}:{1}/cam/ptz",  info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            dynamic postBody = new JObject();
            postBody.UID = CamID;

            // At most one axis is set per call, with a unit step whose sign gives the direction,
            // so Left sends PTZ_X = -1. A value that matches no branch sends a body holding only
            // the UID.
            if (ptz == PTZ.Left)
                postBody.PTZ_X = -1;
            else if (ptz == PTZ.Right)
                postBody.PTZ_X = 1;
            else if (ptz == PTZ.Up)
                postBody.PTZ_Y = 1;
            else if (ptz == PTZ.Down)
                postBody.PTZ_Y = -1;
            else if (ptz == PTZ.ZoomIn)
                postBody.PTZ_Z = 1;
            else if (ptz == PTZ.ZoonOut)
                postBody.PTZ_Z = -1;

            request.accessUrl = accessUrl;
            request.post(postBody);
            return request;
        }

        public static httpBaseRequest saveCamItems(CommonClass.FCInfo info,string camID,string savePath,List<string> idList,httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/cam/saveto",  info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            dynamic postBody = new JObject();
            postBody.UID = camID;
            postBody.DestPath = savePath;
            // IDs are copied into a JSON array in list order. An empty list sends an empty LinkID
            // array, and a null list throws at the foreach before anything is posted.
            JArray array = new JArray();
            foreach (string id in idList)
                array.Add(id);
            postBody.LinkID  = array;

            request.accessUrl = accessUrl;
            request.post(postBody);
            return request;
        }


    }


}
