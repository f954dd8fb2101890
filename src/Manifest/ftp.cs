/*
 * Holds a server, user and password passed to its constructor, with no behavior of its own.
 */
namespace Manifest
{
    class ftp
    {
        public string server;
        public string user;
        public string password;

        public ftp(string _server, string _user, string _password)
        {
            server = _server;
            user = _user;
            password = _password;
        }
    }
}
