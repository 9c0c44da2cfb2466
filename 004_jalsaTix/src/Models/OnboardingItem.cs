/*
 * Holds the data for one onboarding page: a title, a description, an image and an optional hint.
 * HasHint is false when the hint is null, empty or whitespace.
 */
using CommunityToolkit.Maui.Core.Extensions;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace jalsaTix.Models
{
    public class OnboardingItem
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string ImageSource { get; set; } = "";
        public string? HintText { get; set; }

        public bool HasHint => !string.IsNullOrWhiteSpace(HintText);
    }
}
