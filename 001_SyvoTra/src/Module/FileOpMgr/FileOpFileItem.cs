/*
 * Holds one entry of a file operation: the key, type and destination strings, an opaque view-model
 * object, and the item itself. The item is stored in fi when it is a FileItem or in tfi when it is
 * a trashFileItem.
 */
using SyvoTra.Model.baseModel;

namespace SyvoTra.Module.FileOpMgr
{
    public class FileOpFileItem
    {
        public string key
        {
            get;
            set;
        }
        public string type
        {
            get;
            set;
        }
        public string dest
        {
            get;
            set;
        }

        public object vm;
        public FileItem fi;
        public trashFileItem tfi;

        public string uuid = "";

        public FileOpFileItem(string _key, string _type, string _dest, object _fi, object _vm)
        {
            this.dest = _dest;
            this.key = _key;
            this.type = _type;

            // A null _fi, or one of any other type, leaves both fi and tfi null, so callers must
            // check which field is set.
            if ( _fi != null )
            {
                if ( _fi is FileItem )
                {
                    fi = (FileItem)_fi;
                }
                else if ( _fi is trashFileItem )
                {
                    tfi = (trashFileItem)_fi;
                }
            }

            this.vm = _vm;
        }
    }
}
