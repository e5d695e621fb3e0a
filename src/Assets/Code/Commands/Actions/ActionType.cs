/*
 * Lists the kinds of work a command can perform. Values are numbered from 0 in declaration order,
 * with None as 0, so adding a member anywhere but the end renumbers those after it.
 */
namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// The kinds of work a command performs.
    /// </summary>
    public enum ActionType
    {
        None,
        Chop,
        Mine,
        Quarry,
        Till,
        Plant,
        Harvest,
        Collect,
        Herd,
        Shear,
        Milk,
        KillAnimal,
        Erase,
        Zone,
        RemoveObject,
        Destroy,
        Operate,
        CraftItem,
        Cook,
        Research,
        Sleep,
        Eat,
        Carry,
        AssignBed,
        FormRelationship,
        Attack,
        Die,
        AnimalDie,
        AnimalEat,
        TreeFall
    }
}
