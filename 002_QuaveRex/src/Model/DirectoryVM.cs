/*
 * Holds two lists, one of file entries and one of directory entries. The constructor sets both to
 * empty lists, so entries can be added to a new instance without null checks. File sizes are long
 * and directory sizes are int.
 */
using System.Collections.Generic;

namespace QuaveRex.Model
{
    public class DirectoryVM
    {
        public DirectoryVM()
        {
            LDIRInfoList = new List<LDIRInfo>();
            LSDIRInfoList = new List<LSDIRInfo>();
        }
        public List<LDIRInfo> LDIRInfoList { get; set; }
        public List<LSDIRInfo> LSDIRInfoList { get; set; }
    }
    public class LDIRInfo
    {
        public string  Filename { get; set; }
        public long Size { get; set; }
        public string LastUpdated { get; set; }

    }

    public class LSDIRInfo
    {
        public string Dirname { get; set; }
        public int Size { get; set; }
        public string DateModified { get; set; }

    }
}
