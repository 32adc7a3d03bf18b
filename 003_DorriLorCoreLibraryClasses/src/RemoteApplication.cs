/*
 * Carries one remote application's settings as plain properties with no logic of its own.
 */
using System;

namespace DorriLor.Core.Library.Classes
{
    public class RemoteApplication
    {
        public int ID { get; set; }
        public string Alias{ get; set; }
        /// <summary>
        /// Nullable, so a setting that was never supplied stays null instead of defaulting to zero.
        /// </summary>
        public Nullable<System.Int32> CommandLineSetting{ get; set; }
        public byte[] IconContents{ get; set; }
        public Nullable<System.Int32> IconIndex{ get; set; }
        public string IconPath{ get; set; }
        public string Name{ get; set; }
        public string Path{ get; set; }
        public Nullable<System.Boolean> PathExists{ get; set; }
        public string RDPFileContents{ get; set; }
        public string RequiredCommandLine{ get; set; }
        public string VPath{ get; set; }
        public string SecPortalImage { get; set; }
        public string ServerAddress { get; set; }
    }
}
