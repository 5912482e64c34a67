// Working replacement of the SocialSystem mod's shared data: a party member's vitals.
namespace SocialSystem.Core
{
    public struct MemberVitals
    {
        public float Health;
        public float MaxHealth;
        public bool IsDead;
    }
}
