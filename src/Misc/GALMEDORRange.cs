/*
 * A plain pair of unsigned 32-bit location and length values, which GALMEDORDataWave uses to pick
 * a slice of data.
 */
namespace GALMEDOR.Misc
{
    public struct GALMEDORRange
    {
        public uint Location;
        public uint Length;

        public static GALMEDORRange Range(uint location, uint length)
        {
            var range = new GALMEDORRange();

            range.Location = location;
            range.Length = length;

            return range;
        }
    }
}
