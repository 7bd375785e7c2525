/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace N {
    using System.Net.Sockets;

    internal class ID {
        public ID() { }
    }
}
