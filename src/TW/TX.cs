/*
 * ChangeDatabaseSearch returns the database id it is given, unchanged.
 */
using NP.Security;
using System.Security.Cryptography;
namespace TW
{
    public partial class TX
    {
        public long ChangeDatabaseSearch(long DataBaseId)
        {
            return DataBaseId;
        }
    }
}
