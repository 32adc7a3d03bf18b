/*
 * Event data for an authentication check: whether it succeeded, whether an error occurred, and
 * which check it was.
 */
using System;

namespace RalviDex.Classes
{
    public class AuthenticatedEventArgs : EventArgs
    {
        private bool _result;
        private bool _hasError;
        private string _whichAuthCheck;
        public bool Result { get => _result; set => _result = value; }
        public bool HasError { get => _hasError; set => _hasError = value; }
        public string whichCheck { get => _whichAuthCheck; set => _whichAuthCheck = value; }
    }
}
