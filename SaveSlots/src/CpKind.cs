/*
 * Six kinds numbered 0 to 5, with None as zero.
 */
namespace SaveSlots
{
    internal enum CpKind
    {
        None = 0,
        Shrine = 1,
        Teleporter = 2,
        Mithrix = 3,
        FalseSon = 4,
        Voidling = 5,
    }
}
