// Stand-in for Steamworks.EChatEntryType (Steamworks.NET; not available here).
namespace Steamworks
{
    public enum EChatEntryType
    {
        k_EChatEntryTypeInvalid = 0,
        k_EChatEntryTypeChatMsg = 1
    }
}
