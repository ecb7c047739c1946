namespace Core;

/// <summary>
/// The one table of the addon's data cells: the index of each cell in the frame. A cell carries a
/// 24-bit number, red the high byte and blue the low one. The queued cells carry one item per addon
/// frame (a bag slot, a spell, a talent ...), the text cells one part of a text line.
/// </summary>
public static class AddonCells
{
    public const int SAMPLE = 0;            // the addon's frame counter
    public const int BITS = 1;              // AddonBits flags
    public const int LEVEL = 2;
    public const int RACE_CLASS = 3;        // race << 8 | class
    public const int HEALTH = 4;
    public const int HEALTH_MAX = 5;
    public const int POWER = 6;
    public const int POWER_MAX = 7;
    public const int XP_PERCENT = 8;
    public const int MONEY_LOW = 9;         // copper % 1 000 000
    public const int MONEY_HIGH = 10;       // copper / 1 000 000
    public const int MAP_X = 11;            // map percent * 1000
    public const int MAP_Y = 12;
    public const int UI_MAP_ID = 13;
    public const int WORLD_X = 14;          // world yards * 100 + WORLD_OFFSET
    public const int WORLD_Y = 15;
    public const int WORLD_Z = 16;
    public const int DIRECTION = 17;        // radians * 100 000
    public const int CAST_SPELL = 18;       // spell being cast, 0 = none
    public const int TARGET_LEVEL = 19;
    public const int TARGET_HEALTH = 20;
    public const int TARGET_HEALTH_MAX = 21;
    public const int AURAS = 22;            // player buffs, player debuffs, target buffs, target debuffs: 6 bits each
    public const int TARGET_NAME = 23;      // TARGET_NAME_CELLS cells of UTF-8, 3 bytes each
    public const int TARGET_NAME_CELLS = 8;

    public const int BAG = 31;              // bag << 16 | slot count << 8 | bag type
    public const int BAG_ITEM_ID = 32;      // the bag's own item
    public const int BAG_SLOT = 33;         // bag << 16 | slot << 8 | count
    public const int BAG_SLOT_ITEM = 34;    // item id, 0 = empty slot
    public const int EQUIP_SLOT = 35;       // inventory slot id
    public const int EQUIP_ITEM = 36;       // item id, 0 = empty
    public const int SPELLBOOK_COUNT = 37;  // spells the addon will send
    public const int SPELLBOOK_SPELL = 38;  // one known spell id
    public const int TALENT = 39;           // tab << 12 | tier << 8 | column << 4 | rank
    public const int TALENT_COUNT = 40;     // talents the addon will send
    public const int ACTION_SLOT = 41;      // slot 1..120
    public const int ACTION_TEXTURE = 42;   // the slot's texture, 0 = empty
    public const int ACTION_CAST = 43;      // slot << 17 | cast time ms
    public const int ACTION_COST = 44;      // slot << 8 | cost index (0..3) << 4 | power type
    public const int ACTION_COST_VALUE = 45;
    public const int GOSSIP = 46;           // auction state: 0 none, 1 selling, 2 finished
    public const int BINDING = 47;          // binding id << 16 | secondary << 15 | modifier << 8 | console key
    public const int BINDING_COUNT = 48;    // bindings the addon will send
    public const int MINIMAP = 49;          // width << 12 | zoom << 8 | zoom levels << 4 | rotates
    public const int TEXT_PART = 50;        // line id << 16 | part << 8 | parts
    public const int TEXT = 51;             // TEXT_CELLS cells of UTF-8, 3 bytes each, zero padded
    public const int TEXT_CELLS = 10;
    public const int SKILL = 61;            // profession (1 mining, 2 herbalism, 3 fishing, 4 skinning) << 16 | rank
    public const int FISHING = 62;          // fishing outfit in the bags << 23 | fishing food item id
    public const int GUIDE_X = 63;          // the guide step's point: map percent * 1000, 0 = none
    public const int GUIDE_Y = 64;
    public const int CONTROL = 65;          // painted in IAddonDataProvider.LastColor: the frame is whole and its colours true

    public const int COUNT = CONTROL + 1;

    public const int WORLD_OFFSET = 8_000_000;
}
