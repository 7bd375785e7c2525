/*
 * Holds a department's id, code and name in plain get/set properties that do no validation, so
 * callers can set any value, including null strings.
 */
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;

namespace QueueServer
{
    public class Dept 
    {
        private uint id;
        private string code;
        private string name;

        public Dept()
        {
        }

        public uint Id
        {
            get { return id; }
            set { id = value; }
        }
        public string Code
        {
            get { return code; }
            set { code = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

    }
}
