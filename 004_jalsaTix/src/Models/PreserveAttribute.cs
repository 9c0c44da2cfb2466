/*
 * Marker attribute whose parameterless constructor sets AllMembers to true, while Conditional
 * stays false unless it is set.
 */
namespace jalsaTix.Models
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
        public bool Conditional { get; set; }

        public PreserveAttribute()
        {
            AllMembers = true;
        }
    }
}
