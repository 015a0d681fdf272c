// Stand-in for the game's BoosterImplants namespace (host program, not rebuilt here): the boosters each player
// brought, as plain objects. The host example sets BoosterImplantManager.Current and fills m_boosterPlayers.
namespace BoosterImplants
{
    public class BoosterImplantEffect
    {
        public uint BoosterEffectID;
        public float EffectValue;
    }

    public class BoosterImplantData
    {
        public uint BoosterImplantID;
        public int UseCount;
        public int BoosterEffectCount;
        public BoosterImplantEffect[] BoosterEffectDatas = System.Array.Empty<BoosterImplantEffect>();
    }

    public class BoosterImplantPlayer
    {
        public BoosterImplantData[] BoosterImplantDatas = new BoosterImplantData[3];
    }

    public class BoosterImplantManager
    {
        public static BoosterImplantManager Current { get; set; } = new();
        public BoosterImplantPlayer[] m_boosterPlayers = { new(), new(), new(), new() };
    }
}
