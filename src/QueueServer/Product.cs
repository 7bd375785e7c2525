/*
 * Plain holder for a product's id, code and name; its properties read and write the backing fields
 * with no checks.
 */
namespace QueueServer {
    public class Product  {
        private uint id;
        private string code;
        private string name;

        public Product() {
        }
        
        public uint Id {
            get { return id; }
            set { id = value; }
        }
        public string Code {
            get { return code; }
            set { code = value; }
        }
        public string Name {
            get { return name; }
            set { name = value; }
        }
    }
}
