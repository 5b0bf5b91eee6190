/*
 * Supplies the URIs used by ZendafenAPI, one method per request. Each method creates a fresh
 * DirectoryLinkGenerator, appends segments in order and returns the result of build. Nothing is
 * cached, so two calls can give different URIs if the active server changes in between. For each
 * provider, the authorize URI is built the same way whether or not an authorization code is being
 * sent. The two auto-sync builders differ only in that the Google Drive one appends a
 * caller-supplied trailing segment.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonClass;
using System.Windows;
using SyvoTra.Model;

namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// Builds endpoint URIs in a fixed segment order: backup path, then FC_Zendafen, then the action
    /// and provider (or the email and the action). Each method reads
    /// serverInfoManager.instance.ActiveServer when it is called, so the URI always targets
    /// whichever server is active at that moment.
    /// </summary>
    public class ZendafenAPIURL
    {
        #region GoogleDrive
        public static Uri listGoogleDriveBindList_Url()
        {
            // The generator takes the active server at call time; the segments appended after it
            // depend only on which method is called.
            DirectoryLinkGenerator important = new DirectoryLinkGenerator(serverInfoManager.instance.ActiveServer);
            important.append(ConstPathProvider.getBackupPath());
            important.append(@"FC_Zendafen");
            important.append("listbindinglist");
            important.append("google");

            return important.build();
        }

        public static Uri authGoogleDrive_Url()
        {
            DirectoryLinkGenerator important = new DirectoryLinkGenerator(serverInfoManager.instance.ActiveServer);
            important.append(ConstPathProvider.getBackupPath());
            important.append(@"FC_Zendafen");
            important.append("authorize");
            important.append("google");

            return important.build();
        }

        /// <summary>
        /// Produces exactly the same segments as authGoogleDrive_Url; the request body, not the
        /// URI, distinguishes sending a code from asking for an auth URL.
        /// </summary>
        public static Uri authGoogleDriveCode_Url()
        {
            DirectoryLinkGenerator important = new DirectoryLinkGenerator(serverInfoManager.instance.ActiveServer);
            important.append(ConstPathProvider.getBackupPath());
            important.append(@"FC_Zendafen");
            important.append("authorize");
            important.append("google");

            return important.build();
        }

        /// <summary>
        /// email and newauto are appended as path segments with no validation here;
        /// ZendafenAPI.startGoogleDriveSync passes "1" as newauto, giving the segments email,
        /// start_auto_sync, 1 after FC_Zendafen.
        /// </summary>
        public static Uri setDriveSyncAuto_Url(string email, string newauto)
        {
            DirectoryLinkGenerator important = new DirectoryLinkGenerator(serverInfoManager.instance.ActiveServer);
            important.append(ConstPathProvider.getBackupPath());
            important.append(@"FC_Zendafen");
            // The account email comes before the action name here, the reverse of the list and
            // authorize builders, which put the action first and the provider last.
            important.append(email);
            important.append("start_auto_sync");
            important.append(newauto);

            return important.build();
        }
        #endregion

        #region DropBox

        public static Uri listDropBoxBindList_Url()
        {
            DirectoryLinkGenerator important = new DirectoryLinkGenerator(serverInfoManager.instance.ActiveServer);
            important.append(ConstPathProvider.getBackupPath());
            important.append(@"FC_Zendafen");
            important.append("listbindinglist");
            important.append("dropbox");

            return important.build();
        }

        public static Uri authDropBox_Url()
        {
            DirectoryLinkGenerator important = new DirectoryLinkGenerator(serverInfoManager.instance.ActiveServer);
            important.append(ConstPathProvider.getBackupPath());
            important.append(@"FC_Zendafen");
            important.append("authorize");
            important.append("dropbox");

            return important.build();
        }

        /// <summary>
        /// Identical to authDropBox_Url, following the same pattern as the Google Drive pair.
        /// </summary>
        public static Uri authDropBoxCode_Url()
        {
            DirectoryLinkGenerator important = new DirectoryLinkGenerator(serverInfoManager.instance.ActiveServer);
            important.append(ConstPathProvider.getBackupPath());
            important.append(@"FC_Zendafen");
            important.append("authorize");
            important.append("dropbox");

            return important.build();
        }

        /// <summary>
        /// Takes no trailing flag segment; ZendafenAPI sends the Dropbox auto-sync settings in the
        /// request body instead.
        /// </summary>
        public static Uri setDropBoxSyncAuto_Url(string email)
        {
            DirectoryLinkGenerator important = new DirectoryLinkGenerator(serverInfoManager.instance.ActiveServer);
            important.append(ConstPathProvider.getBackupPath());
            important.append(@"FC_Zendafen");
            important.append(email);
            important.append("start_auto_sync");

            return important.build();
        }

        
        #endregion
    }
}
