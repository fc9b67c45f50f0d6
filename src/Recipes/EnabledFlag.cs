/*
 * Wraps one boolean, set by the constructor and changeable later through IsActive.
 */
namespace Recipes
{
    /// <summary>Carries whether something is active.</summary>
    internal class EnabledFlag
    {
        private bool isActive;

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public EnabledFlag(bool isActive)
        {
            IsActive = isActive;
        }
    }
}
