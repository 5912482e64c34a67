// Working replacement of Talent Tree's Warcaller Seafarer Currents aura: faster swimming, more with each level.
namespace Talents.Warcaller.Effects
{
    public class SE_WarcallerSeafarerCurrents : SE_Stats
    {
        public void SetLevel(int level)
        {
            m_swimSpeedModifier = 0.1f * level;
        }
    }
}
