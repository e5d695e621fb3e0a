using Assets.Code.Objects;

namespace Assets.Code.Persistence.Versioning
{
    /// <summary>
    /// Research values as named by older save versions.
    /// </summary>
    public static class Research
    {
        public static class Tech
        {
            public static class BaseTank
            {
                public static class ResourceCategories
                {
                    public const ResearchCategory None = ResearchCategory.None;
                }
            }
        }
    }
}
