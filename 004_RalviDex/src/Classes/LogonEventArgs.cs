/*
 * Carries a logon's result text and error flag to event handlers; both default to null and false.
 */
namespace RalviDex.Classes
{
    public class LogonEventArgs : System.EventArgs
    {
        private string _result;
        private bool _hasError;

        public LogonEventArgs() { }

        public string Result { get => _result; set => _result = value; }
        public bool HasError { get => _hasError; set => _hasError = value; }
    }
}
