/*
 * Plain data holder for one share's properties. The three nullable bool flags can stay null when
 * unset, and the extension fields are plain strings whose format is not fixed here.
 */
using System;

namespace DorriLor.Core.Library.Classes
{
    public class ShareContent
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }

        public Nullable<System.Boolean> UploadDisabled { get; set; }
        public Nullable<System.Boolean> DownloadDisabled { get; set; }
        public Nullable<System.Boolean> ReadOnly { get; set; }
        public string DownloadExt { get; set; }
        public string UploadExt { get; set; }

        public string Domain { get; set; }
        public string VisableName { get; set; }
    }
}
