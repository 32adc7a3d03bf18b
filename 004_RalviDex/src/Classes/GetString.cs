using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RalviDex.Classes
{
    public static class GetString
    {
        /// <summary>
        /// It returns a string built from the parts of the motherboard serial number and the parts of the
        /// assembly GUID, joined alternately with dashes, where every digit is switched to another digit.
        /// </summary>
        /// <returns>
        /// The combined identifier with its digits switched.
        /// </returns>
        public static string Get()
        {
            // The serial number is read through WMI from the single "Base Board" instance of
            // Win32_BaseBoard.
            System.Management.ManagementObject mo = new System.Management.ManagementObject("Win32_BaseBoard.Tag=\"Base Board\"");
            object[] invalue = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true);
            string[] boardArrt = ((string)mo["SerialNumber"]).Split('-');
            // This expects the assembly to carry a GuidAttribute, because only the first entry is
            // read.
            string[] guidArrt = (invalue[0] as GuidAttribute).Value.ToString().Split('-');
            string tempString = "";

            int lenBoardArrt = boardArrt.Length;
            int lenGuidArrt = guidArrt.Length;
            int loopMax;

            //Concatenate the parts of the GUID with the parts of the board serial, alternately.
            loopMax = lenBoardArrt + lenGuidArrt - 1;
            for (int i = 0; i <= loopMax; i++)
            {
                if (tempString == "")
                    tempString += (i > lenGuidArrt - 1 ? "" : guidArrt[i])
                        + (i > lenBoardArrt - 1 ? "" : "-" + boardArrt[i]);
                else
                    tempString += (i > lenGuidArrt - 1 ? "" : "-" + guidArrt[i])
                        + (i > lenBoardArrt - 1 ? "" : "-" + boardArrt[i]);
            }

            char[] charArr = tempString.ToCharArray();
            for (int i = 0; i <= tempString.Length - 1; i++)
            {
                //Switch numbers in GetString String: 0-6 become 3-9, 7-9 become 5-7
                if (Char.IsNumber(tempString[i]))
                {
                    int pfrom = System.Convert.ToInt32(tempString[i].ToString());
                    if (pfrom + 3 <= 9)
                    {
                        char pto = System.Convert.ToChar((pfrom + 3).ToString());
                        charArr[i] = pto;
                    }
                    else if (pfrom - 2 >= 0)
                    {
                        char pto = System.Convert.ToChar((pfrom - 2).ToString());
                        charArr[i] = pto;
                    }
                }
            }

            return new string(charArr);
        }
    }
}
