using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using CommonClass;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SyvoTra.Model
{
    /// <summary>
    /// An album the active account shares, with one permission per member it is shared to.
    /// </summary>
    public class sharedAlbumItem
    {
        public string albumId { get; set; }
        public string albumName { get; set; }
        public List<albumPermissionItem> PermissionList { get; set; }

        public sharedAlbumItem()
        {
            albumId = "";
            albumName = "";
            PermissionList = new List<albumPermissionItem>();
        }
    }

    /// <summary>
    /// The shared albums of the active box, keyed by album id. A refresh replaces the dictionary
    /// when the reply arrives.
    /// </summary>
    public class sharedAlbumManager
    {
        //---------data---------
        private static sharedAlbumManager _instance;
        public Dictionary<string, sharedAlbumItem> albumIdToSharedAlbumDic;

        public static sharedAlbumManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new sharedAlbumManager();
                }
                return _instance;
            }
        }

        public sharedAlbumManager()
        {
            albumIdToSharedAlbumDic = new Dictionary<string, sharedAlbumItem>();
        }

        public delegate void DataUpdatedEvent();

        public event DataUpdatedEvent DataUpdatedEventHandler;

        /// <summary>
        /// The reply's share_list holds one entry per album and member: album_id, album_name, to_user,
        /// permission ("rw" or "ro"). Each album's permissions end with a Modify entry, as the
        /// folder permissions do. A failed reply keeps the old albums; a good one raises
        /// DataUpdatedEventHandler once the albums are replaced.
        /// </summary>
        public void updateData()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.listSharedAlbum(info, "", delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                JToken list = jObj.GetValue("share_list");
                if (rtn != 0 || "ok" != status || list == null)
                    return;

                Dictionary<string, sharedAlbumItem> albums = new Dictionary<string, sharedAlbumItem>();
                foreach (JObject item in list)
                {
                    string albumId = item.GetValue<string>("album_id", "");
                    if (!albums.ContainsKey(albumId))
                    {
                        albums[albumId] = new sharedAlbumItem()
                        {
                            albumId = albumId,
                            albumName = item.GetValue<string>("album_name", "")
                        };
                    }
                    albums[albumId].PermissionList.Add(new albumPermissionItem()
                    {
                        ServerUid = info.uuid,
                        AlbumId = albumId,
                        AlbumName = albums[albumId].albumName,
                        MemberId = item.GetValue<string>("to_user", ""),
                        permission = item.GetValue<string>("permission", "ro") == "rw" ? Permission.ReadWrite : Permission.Read
                    });
                }
                foreach (sharedAlbumItem album in albums.Values)
                {
                    album.PermissionList.Add(new albumPermissionItem()
                    {
                        Type = albumPermissionItem.ItemType.Modify,
                        ServerUid = info.uuid,
                        AlbumId = album.albumId,
                        AlbumName = album.albumName
                    });
                }
                albumIdToSharedAlbumDic = albums;
                DataUpdatedEventHandler?.Invoke();
            });
        }
    }
}
