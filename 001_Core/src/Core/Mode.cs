namespace Core;

public enum Mode
{
    Guide,
    AutoGather,
    AttendedGather,
    Fish,
    Battleground,
    AssistFocus,
    MillAndSell,
    MillAndSellBuyNewMaterials,
    Disenchant,
}
