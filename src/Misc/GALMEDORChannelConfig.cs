/*
 * Channel layouts whose integer values equal their channel counts, one and two.
 */
namespace GALMEDOR.Misc
{
    public enum GALMEDORChannelConfig
    {
        Mono = 1,
        Stereo = 2
    }
}
