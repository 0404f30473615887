/*
 * Categories a colony's wealth is split into, numbered from zero.
 */
namespace AshWealth
{
    public enum WealthCat
    {
        Colonists = 0,
        Credits = 1,
        Weapons = 2,
        Apparel = 3,
        Food = 4,
        Materials = 5,
        Furniture = 6,
        Buildings = 7,
        Other = 8,
    }
}
