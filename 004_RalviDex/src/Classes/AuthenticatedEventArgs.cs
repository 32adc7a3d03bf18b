using System;

namespace RalviDex.Classes
{
    public class AuthenticatedEventArgs : EventArgs
    {
        private bool _sucessResult;
        private bool _hasError;
        private string _whichAuthCheck;
        public bool Result { get => _sucessResult; set => _sucessResult = value; }
        public bool HasError { get => _hasError; set => _hasError = value; }
        public string whichCheck { get => _whichAuthCheck; set => _whichAuthCheck = value; }
    }
}
