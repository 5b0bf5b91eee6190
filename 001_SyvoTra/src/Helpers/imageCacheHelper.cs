using System;
using System.IO;
using System.Reflection;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.Helpers
{
    /// <summary>
    /// Local cache of thumbnails and profile pictures. Files live under getImageBaseFolder(), in a
    /// folder per signed-in account (MD5 of the login e-mail) and per device uuid:
    /// [account]\[uuid]\Normal|HiRes\[cache name].jpg and [account]\[uuid]\profile\[member].jpg.
    /// The path methods create the folders, so a download can write the file at once.
    /// </summary>
    public class imageCacheHelper
    {
        public static readonly imageCacheHelper instance = new imageCacheHelper();

        public enum ThumbnailType
        {
            Normal,
            HiRes
        }

        private imageCacheHelper()
        {
        }

        /// <summary>
        /// Cache and temp file names: MD5 of the text as 32 lowercase hex digits.
        /// </summary>
        public static string getMD5(string source)
        {
            return Utilities.getMd5tring(source);
        }

        public string getImageBaseFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyvoTra", "ImageCache");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private string getAccountFolder(string email)
        {
            return Path.Combine(getImageBaseFolder(), getMD5(email ?? ""));
        }

        /// <summary>
        /// Cache file of a thumbnail. cache is the item's cache name; when it is empty the name is
        /// made from the remote path.
        /// </summary>
        public string getImageCachePath2(string uuid, string path, string cache, ThumbnailType type)
        {
            string folder = Path.Combine(getAccountFolder(serverInfoManager.instance.login_email), uuid, type.ToString());
            Directory.CreateDirectory(folder);

            string name = String.IsNullOrEmpty(cache) ? getMD5(path) : cache;
            return Path.Combine(folder, name + ".jpg");
        }

        /// <summary>
        /// Asks the device for the thumbnail of path and saves it to destPath; callback gets the
        /// reply headers (X-Status-Code "OK" on success).
        /// </summary>
        public void downloadImageThumbnail(FCInfo info, string path, string destPath, ThumbnailType type, httpBaseRequest.requestHandler callback)
        {
            if (type == ThumbnailType.HiRes)
            {
                ZendafenAPI.getHiResThumbnail(path, destPath, info, callback);
            }
            else
            {
                ZendafenAPI.getThumbnail(path, destPath, info, callback);
            }
        }

        /// <summary>
        /// Cache file of the signed-in user's own picture on that device.
        /// </summary>
        public string getProfileImageCachePath(FCInfo info)
        {
            return getProfileImageCachePath(info, info.username);
        }

        public string getProfileImageCachePath(FCInfo info, string memberId)
        {
            string folder = Path.Combine(getAccountFolder(serverInfoManager.instance.login_email), info.uuid, "profile");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, memberId + ".jpg");
        }

        public void downloadProfileImage(FCInfo info, string memberId, httpBaseRequest.requestHandler callback)
        {
            ZendafenAPI.getProfileImageData(info, memberId, getProfileImageCachePath(info, memberId), callback);
        }

        /// <summary>
        /// Brings the cached picture of a member up to date: the device's current picture is
        /// fetched again over the cached one.
        /// </summary>
        public void checkProfileImage(FCInfo info, string memberId, httpBaseRequest.requestHandler callback)
        {
            downloadProfileImage(info, memberId, callback);
        }

        /// <summary>
        /// Drops every cached image of the account, e.g. at sign-out. Files still in use are left.
        /// </summary>
        public void removeImageCache(string email)
        {
            try
            {
                string folder = getAccountFolder(email);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("removeImageCache: " + ex.Message);
            }
        }

        public string getDefaultProfileImagePath()
        {
            return getResourceImagePath("resource/image/ico-profile-default.png");
        }

        public string getDefaultSysIconPath()
        {
            return getResourceImagePath("resource/image/ico-noti-apollo.png");
        }

        private string getResourceImagePath(string resourcePath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return "pack://application:,,,/" + assembly.GetName().Name + ";component/" + resourcePath;
        }
    }
}
