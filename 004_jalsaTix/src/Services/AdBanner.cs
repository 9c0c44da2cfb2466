/*
 * A MAUI view whose only state is a settable banner size from Sizes, defaulting to Standardbanner,
 * its first member.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace jalsaTix.Services
{
    public class AdBanner : View
    {
        public enum Sizes
        {
            Standardbanner
            , LargeBanner
            , MediumRectangle
            , FullBanner
            , Leaderboard
            , SmartBannerPortrait
        }

        public Sizes Size {  get; set; }
    }

}
