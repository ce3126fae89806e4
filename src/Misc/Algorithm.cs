/*
 * Identifies two hash algorithms by fixed integer values, zero and one.
 */
namespace GALMEDOR.Misc
{
    public enum Algorithm
    {
        MD5 = 0,
        SHA256 = 1
    }
}
