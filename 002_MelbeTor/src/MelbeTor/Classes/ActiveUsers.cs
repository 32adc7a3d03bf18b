/*
 * Holds one record per logged-on session: a session id, the user name with and without domain, and
 * a process id, each behind a plain get/set property. The service fills one with an object
 * initializer on logon and later finds and removes it by session id on logoff.
 */
namespace MelbeTor.Classes  
{  
    public class ActiveUsers  
    {  
        private int _sessionid;  
        private string _userNoD;  
        private string _userD;  
        private int _processid;  
        public ActiveUsers()  
        { }  
        /// <summary>
        /// Key used on logoff to locate this record; the service stores any id above 80000 as 0.
        /// </summary>
        public int _SessionID  
        {  
            get  
            {  
                return _sessionid;  
            }  
            set  
            {  
                _sessionid = value;  
            }  
        }  

        public string _userNoDomain  
        {  
            get  
            {  
                return _userNoD;  
            }  
            set  
            {  
                _userNoD = value;  
            }  
        }  

        public string _userDomain  
        {  
            get  
            {  
                return _userD;  
            }  
            set  
            {  
                _userD = value;  
            }  
        }  

        public int _ProcessID  
        {  
            get  
            {  
                return _processid;  
            }  
            set  
            {  
                _processid = value;  
            }  
        }  
    }  
}  
