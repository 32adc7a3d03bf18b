/*
 * Wraps a BITS error from SharpBits in an exception. The constructor uses the error's description
 * as the exception message and keeps the whole error. ToString prints the type name, then one line
 * each for description, code, context, remote-to-local file pair and protocol.
 */
using System;
using System.Text;
using SharpBits.Base;

namespace DorriLor.Core.Library.Classes {
    public class BackgroundIntelligentTransferServiceException : Exception {
        public BitsError Error { get; private set; }
        public BackgroundIntelligentTransferServiceException(BitsError error) : base(error.Description) {
            Error = error;
        }
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(GetType().FullName);
            sb.AppendLine("Description: " + Error.Description);
            sb.AppendLine("Error code: " + Error.ErrorCode);
            sb.AppendLine("Context description: " + Error.ContextDescription);
            sb.AppendLine("Error context: " + Error.ErrorContext);
            sb.AppendLine("File: " + Error.File.RemoteName + " -> " + Error.File.LocalName);
            sb.AppendLine("Protocol: " + Error.Protocol);
            return sb.ToString();
        }
    }
}
