/*
 * Plain record of public fields for one card entry: ids, code and name, serial and random numbers,
 * card type, photo number and file name.
 */
namespace QueueServer {
    public class SubRec {
        public uint Id;
        public string Code;
        public string Name;
        public uint SerialNo;
        public ulong RandNo;
        public byte CardType;
        public uint Photo;
        public string Filename;
    }
}
