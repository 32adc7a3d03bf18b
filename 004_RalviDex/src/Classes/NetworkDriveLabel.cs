/*
 * Stores, finds and removes a per-user label value in HKEY_CURRENT_USER registry keys that stand
 * for network drives and substituted drive letters. Network drives are found by walking every
 * subkey under one root key, turning each subkey name back into candidate URIs and comparing them
 * with the caller's URI. Substituted drives are addressed directly by a key named after the
 * upper-cased drive letter. CreateDriveLabel goes the other way, turning a network path into
 * subkey names and creating them. The methods share no state beyond the key and value names read
 * through StringDecoder.ReadString, and each opened key is closed on the normal return path.
 */
namespace RalviDex.Classes
{
    using DorriLor.Core.Library.Classes;
    using System;
    using Microsoft.Win32;
    using AutoUpdateUi;

    /// <summary>
    /// NetworkDriveLabel Library
    /// </summary>
    public static class NetworkDriveLabel
    {
        /// <summary>
        /// Root key path, relative to HKEY_CURRENT_USER, whose subkeys each describe one network
        /// location; as an expression-bodied property it is read again on every access.
        /// </summary>
        private static string DRIVE2POINT => StringDecoder.ReadString(13865);

        /// <summary>
        /// Prefix put before a rewritten subkey name to rebuild the first kind of candidate URI.
        /// </summary>
        private static string DRIVE2 => StringDecoder.ReadString(13992);

        /// <summary>
        /// Alternative prefix for the second set of candidate URIs, compared only in ChangeLabel
        /// and IsLabelExist.
        /// </summary>
        private static string RESOURCE => StringDecoder.ReadString(14071);

        /// <summary>
        /// Substring that marks a subkey name; only matches whose names contain it make ChangeLabel
        /// or IsLabelExist return true.
        /// </summary>
        private static string DRIVE2SSLLASHPOINTSSLASH => StringDecoder.ReadString(14082);

        /// <summary>
        /// Name of the string value that holds the label inside each drive key.
        /// </summary>
        private static string DRIVE2LABEL => StringDecoder.ReadString(14113);

        /// <summary>
        /// Prefix of the key path for substituted drives; the upper-cased drive letter is appended
        /// to it.
        /// </summary>
        private static string DOSDEVICES => StringDecoder.ReadString(14198);

        /// <summary>
        /// ChangeLabel - change the label of an network drive in Mycompute explorer
        /// </summary>
        /// <param name="driveLabel"></param>
        /// <param name="driveLetter"></param>
        /// <param name="driveUri"></param>
        /// <returns></returns>
        public static bool ChangeLabel(string driveLabel, string driveLetter, string driveUri)
        {
            // Stays false unless a matched subkey carries the marker, so labels can be written and
            // false still returned.
            bool markedKeyFound = false;
            // OpenSubKey yields null when the root key does not exist, which ends in false without
            // writing anything.
            RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(DRIVE2POINT, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (rootKey != null)
            {
                foreach (string keyItem in rootKey.GetSubKeyNames())
                {
                    // Each candidate first rewrites one substring of the key name into the
                    // separator later appended to URIs, then drops further substrings; the order
                    // matters because the removals act on the rewritten text.
                    string localUri = DRIVE2 + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14008), "").Replace(StringDecoder.ReadString(14039), "");
                    string davUri = DRIVE2 + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14062), "");
                    string localSSlUri = RESOURCE + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14008), "").Replace(StringDecoder.ReadString(14039), "");
                    string davSslUri = RESOURCE + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14062), "");

                    // Eight forms are accepted: two prefixes times two rewrites, each with and
                    // without the trailing separator, so a URI ending in one extra separator still
                    // matches.
                    if (driveUri == localUri || driveUri == davUri || driveUri == localUri + StringDecoder.ReadString(8230) || driveUri == davUri + StringDecoder.ReadString(8230)
                        || driveUri == localSSlUri || driveUri == davSslUri || driveUri == localSSlUri + StringDecoder.ReadString(8230) || driveUri == davSslUri + StringDecoder.ReadString(8230))
                    {
                        if (keyItem.Contains(DRIVE2SSLLASHPOINTSSLASH))
                        {
                            markedKeyFound = true;
                        }
                        // Every matching subkey gets the label, not just the first, so several
                        // keys for one location stay in step.
                        RegistryKey labelKey = rootKey.OpenSubKey(keyItem, true);
                        labelKey.SetValue(DRIVE2LABEL, driveLabel, RegistryValueKind.String);
                        labelKey.Close();
                    }
                }
                rootKey.Close();
                return markedKeyFound;
            }
            return false;
        }

        /// <summary>
        /// CreateDriveLabel
        /// </summary>
        /// <param name="driveLabel"></param>
        /// <param name="sNetworkPath"></param>
        /// <returns></returns>
        public static bool CreateDriveLabel(string driveLabel, string sNetworkPath)
        {
            RegistryKey rootKey = null;
            try
            {
                rootKey = Registry.CurrentUser.OpenSubKey(DRIVE2POINT, RegistryKeyPermissionCheck.ReadWriteSubTree);

                // The network path is turned into a subkey name: two substrings become one
                // replacement, the host gets a suffix chosen by whether the scheme is https, and
                // the separator is mapped in two steps, so text already equal to the intermediate
                // form also ends up as the final form.
                string registryPath1 = sNetworkPath.Replace(StringDecoder.ReadString(10698), StringDecoder.ReadString(10713)).Replace(StringDecoder.ReadString(2967), StringDecoder.ReadString(10713))
                    .Replace(new Uri(sNetworkPath).Host, new Uri(sNetworkPath).Host + (new Uri(sNetworkPath).Scheme == Uri.UriSchemeHttps ? StringDecoder.ReadString(10741) : StringDecoder.ReadString(10718)))
                    .Replace(StringDecoder.ReadString(8230), StringDecoder.ReadString(10692)).Replace(StringDecoder.ReadString(10692), StringDecoder.ReadString(14005));

                // Trailing '#' characters are stripped so that a path ending in them yields the
                // same key name as one without.
                registryPath1 = registryPath1.TrimEnd(new[] { '#' });

                // A second key name without one substring is also created; when that substring is
                // absent both names are equal and the same key is written twice.
                string registryPath2 = registryPath1.Replace(StringDecoder.ReadString(14140), "");


                // CreateSubKey opens an existing key or creates it, so repeated calls just
                // overwrite the label; a null rootKey throws here and is handled by the catch.
                RegistryKey myNode1 = rootKey.CreateSubKey(registryPath1);
                if (myNode1 != null)
                {
                    myNode1.SetValue(DRIVE2LABEL, driveLabel, RegistryValueKind.String);
                    myNode1.Close();
                }

                RegistryKey myNode2 = rootKey.CreateSubKey(registryPath2);
                if (myNode2 != null)
                {
                    myNode2.SetValue(DRIVE2LABEL, driveLabel, RegistryValueKind.String);
                    myNode2.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures such as a path that Uri cannot parse or a missing root key are logged
                // and reported as false rather than thrown.
                LogWriter.writemessageToLog(StringDecoder.ReadString(9283) + ex.Message, StringDecoder.ReadString(14163));
                return false;
            }
            finally
            {
                // The root key is closed on the success and the failure path alike.
                if (rootKey != null)
                    rootKey.Close();
            }
        }

        /// <summary>
        /// ChangeLabelSubst - change the label of an substitute mounted drive in mycomputer explorer
        /// </summary>
        /// <param name="driveLabel"></param>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public static bool ChangeLabelSubst(string driveLabel, string driveLetter)
        {
            // ToUpper makes "e" and "E" address the same key; a null driveLetter throws
            // NullReferenceException.
            RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(DOSDEVICES + driveLetter.ToUpper(), RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (rootKey != null)
            {
                rootKey.SetValue(DRIVE2LABEL, driveLabel, RegistryValueKind.String);
                rootKey.Close();
                // True means only that the key existed and the value was written.
                return true;
            }
            return false;
        }

        /// <summary>
        /// DeleteLabel - delete the label to an network drive in mycomputer explorer
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <param name="driveUri"></param>
        public static void DeleteLabel(string driveLetter, string driveUri)
        {
            // Only the DRIVE2-prefixed forms are compared here, so keys matched by ChangeLabel
            // through the RESOURCE prefix keep their label.
            RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(DRIVE2POINT, RegistryKeyPermissionCheck.ReadWriteSubTree);



            if (rootKey != null)
            {
                foreach (string keyItem in rootKey.GetSubKeyNames())
                {
                    string localUri = DRIVE2 + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14008), "");
                    string davUri = DRIVE2 + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14062), "");
                    // Matches three forms; the fourth, davUri plus separator, is handled by the
                    // else branch with the same effect.
                    if (driveUri == localUri || driveUri == davUri || driveUri == localUri + StringDecoder.ReadString(8230))
                    {
                        RegistryKey labelKey = rootKey.OpenSubKey(keyItem, true);
                        // Passing false makes a missing label value a no-op instead of an
                        // exception.
                        labelKey.DeleteValue(DRIVE2LABEL, false);
                        labelKey.Close();
                    }
                    else if (driveUri == davUri + StringDecoder.ReadString(8230))
                    {
                        RegistryKey labelKey = rootKey.OpenSubKey(keyItem, true);
                        labelKey.DeleteValue(DRIVE2LABEL, false);
                        labelKey.Close();
                    }
                }
                rootKey.Close();
            }
        }

        /// <summary>
        /// DeleteLabelSubst - delete the label to an substitute mounted drive in mycomputer explorer
        /// </summary>
        /// <param name="driveLabel"></param>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public static bool DeleteLabelSubst(string driveLabel, string driveLetter)
        {
            RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(DOSDEVICES + driveLetter.ToUpper(), RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (rootKey != null)
            {
                // The value is removed if present; the method returns true whenever the key
                // exists, even if there was no label.
                rootKey.DeleteValue(DRIVE2LABEL, false);
                rootKey.Close();

                return true;
            }
            return false;
        }

        /// <summary>
        /// DeleteNode - Delete the drive from mycomputer explorer
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <param name="driveUri"></param>
        /// <returns></returns>
        public static bool DeleteNode(string driveLetter, string driveUri)
        {
            RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(DRIVE2POINT, RegistryKeyPermissionCheck.ReadWriteSubTree);


            if (rootKey != null)
            {
                // GetSubKeyNames returns a snapshot array, so deleting subkeys inside the loop
                // does not disturb the iteration.
                foreach (string keyItem in rootKey.GetSubKeyNames())
                {
                    string localUri = DRIVE2 + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14008), "");
                    string davUri = DRIVE2 + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14062), "");
                    if (driveUri == localUri || driveUri == davUri || driveUri == localUri + StringDecoder.ReadString(8230))
                    {
                        // DeleteSubKey with false ignores a missing key but throws if the key
                        // still has child subkeys.
                        rootKey.DeleteSubKey(keyItem, false);
                    }
                    else if (driveUri == davUri + StringDecoder.ReadString(8230))
                    {
                        rootKey.DeleteSubKey(keyItem, false);
                    }
                }
                rootKey.Close();
                // Returns true whenever the root exists, even if no subkey matched.
                return true;
            }
            return false;
        }

        /// <summary>
        /// IsLabelExist, - check if label exists in mycomputer explorer
        /// </summary>
        /// <param name="driveLabel"></param>
        /// <param name="driveLetter"></param>
        /// <param name="driveUri"></param>
        /// <returns></returns>
        public static bool IsLabelExist(string driveLabel, string driveLetter, string driveUri)
        {
            // Opened writable because a matching marked key with an empty label gets one written.
            RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(DRIVE2POINT, RegistryKeyPermissionCheck.ReadWriteSubTree);



            if (rootKey != null)
            {
                foreach (string keyItem in rootKey.GetSubKeyNames())
                {
                    string localUri = DRIVE2 + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14008), "").Replace(StringDecoder.ReadString(14039), "");
                    string davUri = DRIVE2 + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14062), "");
                    string localSSlUri = RESOURCE + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14008), "").Replace(StringDecoder.ReadString(14039), "");
                    string davSslUri = RESOURCE + keyItem.Replace(StringDecoder.ReadString(14005), StringDecoder.ReadString(8230)).Replace(StringDecoder.ReadString(14062), "");

                    if (driveUri == localUri || driveUri == davUri || driveUri == localUri + StringDecoder.ReadString(8230) || driveUri == davUri + StringDecoder.ReadString(8230)
                        || driveUri == localSSlUri || driveUri == davSslUri || driveUri == localSSlUri + StringDecoder.ReadString(8230) || driveUri == davSslUri + StringDecoder.ReadString(8230))
                    {
                        // Unmarked matches are skipped; the first marked match decides the result.
                        if (keyItem.Contains(DRIVE2SSLLASHPOINTSSLASH))
                        {
                            RegistryKey labelKey = rootKey.OpenSubKey(keyItem, true);
                            // The cast throws if the value is stored as a non-string kind; a
                            // missing or empty value is filled with driveLabel, an existing one is
                            // kept.
                            if (string.IsNullOrEmpty(((string)labelKey.GetValue(DRIVE2LABEL))))
                            {
                                labelKey.SetValue(DRIVE2LABEL, driveLabel, RegistryValueKind.String);
                            }
                            labelKey.Close();
                            rootKey.Close();
                            // True means a marked node for the URI exists, whether its label was
                            // already there or was just written.
                            return true;
                           
                        }     // if

                    }   // if
                }   // foreach
                rootKey.Close();
                return false;
            }
            return false;
        } 
    }
}
