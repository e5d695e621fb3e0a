namespace Assets.Code.Commands.Skills
{
    /// <summary>
    /// Skills a kin can have.
    /// </summary>
    public enum SkillName
    {
        None,
        Farming,
        Crafting,
        Logging,
        Mining
    }
}
