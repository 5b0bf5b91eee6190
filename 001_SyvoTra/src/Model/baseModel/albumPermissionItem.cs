namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// The permission one member holds on a shared album. A Modify entry carries no member; it
    /// ends an album's list and stands for the edit button.
    /// </summary>
    public class albumPermissionItem
    {
        public enum ItemType
        {
            Normal,
            Modify
        }

        public ItemType Type { get; set; }
        public string ServerUid { get; set; }
        public string AlbumId { get; set; }
        public string AlbumName { get; set; }
        public string MemberId { get; set; }
        public Permission permission { get; set; }

        /// <summary>
        /// The member's name when the member is known, else the id.
        /// </summary>
        public string ExibitName
        {
            get
            {
                if (MemberId != null && memberInfoManager.Instance.MembersDic.ContainsKey(MemberId))
                    return memberInfoManager.Instance.MembersDic[MemberId].Name;
                return MemberId;
            }
        }

        /// <summary>
        /// True when the member may edit the album.
        /// </summary>
        public bool IsSharable
        {
            get { return permission == Permission.ReadWrite; }
        }

        public albumPermissionItem()
        {
            Type = ItemType.Normal;
            ServerUid = "";
            AlbumId = "";
            AlbumName = "";
            MemberId = "";
            permission = Permission.None;
        }
    }
}
