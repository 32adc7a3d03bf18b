using System;

namespace RalviDex.Classes
{
    /// <summary>
    /// A failed navigation of the embedded browser: the address and the HTTP or WinINet status code.
    /// </summary>
    public class WebBrowserNavigateErrorEventArgs : EventArgs
    {
        private string _url;
        private int _statusCode;

        public string Url { get => _url; set => _url = value; }
        public int StatusCode { get => _statusCode; set => _statusCode = value; }
    }
}
