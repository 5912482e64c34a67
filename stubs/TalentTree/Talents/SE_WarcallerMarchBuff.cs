// Working replacement of Talent Tree's Warcaller March aura: faster movement, more with each level.
namespace Talents.Warcaller.Effects
{
    public class SE_WarcallerMarchBuff : SE_Stats
    {
        public void SetLevel(int level)
        {
            m_speedModifier = 0.05f * level;
        }
    }
}
