/*
 * Plain holder for a single settable integer named Result.
 */
using QuaveRex.Model;

namespace QuaveRex.DataHelper
{
    public class UpdateResult
    {
        public int Result { get; set; }
    }
}
