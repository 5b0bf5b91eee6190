namespace SyvoTra.Helpers
{
    public class vmMediatorConstant
    {
        /// <summary>
        /// Messages a view model sends through vmMediator to the pages that act on them.
        /// </summary>
        public enum MSG_TYPE
        {
            INVOKE_MEDIA_VIEWER,
            EDIT_ITEM_NAME,
            EDIT_SHARED_ITEM_NAME
        }
    }
}
