namespace DorriLor.Core.Library.Classes
{
    /// <summary>
    /// Flags for known-folder shell calls, combined with bitwise OR. Each member's text below
    /// describes the flag above it.
    /// </summary>
    public enum KNOWN_FOLDER_FLAG : int
    {
        /// <summary>
        /// Each value is a single bit, so flags can be combined without overlapping.
        /// </summary>
        KF_FLAG_CREATE = 0x00008000,
        //Create the folder if it does not already exist. The folder must not be a virtual folder. Note: This flag can also be used with multi-user scenarios, provided permissions allow the folder to be created.This value can be combined with the KF_FLAG_VERIFY value and the CSIDL_FLAG_MASK value.

        KF_FLAG_DONT_VERIFY = 0x00004000,
        //Do not verify the folder's existence before returning its path.Note This flag cannot be combined with either KF_FLAG_CREATE or KF_FLAG_INIT. This value can be combined with the CSIDL_FLAG_MASK value.

        KF_FLAG_DONT_UNEXPAND = 0x00002000,
        //Do not return an unexpanded environment-variable-based path. Note that this flag is not meaningful for library folders. This value can be combined with the CSIDL_FLAG_MASK value.

        KF_FLAG_NO_ALIAS = 0x00001000,
        //The folder path should not use its well-known alias for a namespace root.For example, the alias <app_data> could be returned for a roaming application data folder instead of the file system path.If this flag is specified, the path should always be returned as a file system path.A well-known alias is not necessary for verifying whether two folder paths are the same.Typically, the caller should free a pointer to the path as soon as it is no longer necessary. This value can be combined with the CSIDL_FLAG_MASK value.

        KF_FLAG_INIT = 0x00000800,
        //Initialize the folder with a desktop.ini file if the folder does not already contain one. The ClsID, IconFile, InfoTip, IconIndex, and HIDDEN desktop.ini entries are examples of the initial values that will be written.The file will be written with the system and hidden attributes set. This value can be combined with the CSIDL_FLAG_MASK value.

        KF_FLAG_DEFAULT_PATH = 0x00000400,
        //Return the default path. Do not return a redirected path. For CSIDL_FLAGS, this value is equivalent to combining CSIDL_FLAG_DONT_VERIFY and CSIDL_FLAG_DONT_UNEXPAND. This value can be combined with the CSIDL_FLAG_MASK value.

        KF_FLAG_NOT_PARENT_RELATIVE = 0x00000200,
        //Return the full path. Do not return a parent-relative path.

        KF_FLAG_SIMPLE_IDLIST = 0x00000100,
        //Return an item identifier list (IDList) that has no parent-relative component. This value can be combined with the CSIDL_FLAG_MASK value.

        KF_FLAG_ALIAS_ONLY = unchecked((int)0x80000000)
        //Return only users known aliases such as %USERPROFILE%. When specified, the KF_FLAG_DEFAULT_PATH value is implied. This value can be combined with the CSIDL_FLAG_MASK value.
    }

}
