// Stand-in for Steamworks.CSteamID (Steamworks.NET; not available here).
namespace Steamworks
{
    /// <summary>
    /// Holds only the raw 64-bit id; the Steamworks.NET CSteamID also has validity checks and
    /// account-field accessors.
    /// </summary>
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public static bool operator ==(CSteamID x, CSteamID y)
        {
            return x.m_SteamID == y.m_SteamID;
        }

        public static bool operator !=(CSteamID x, CSteamID y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return other is CSteamID && this == (CSteamID)other;
        }

        public override int GetHashCode()
        {
            return m_SteamID.GetHashCode();
        }

        public override string ToString()
        {
            return m_SteamID.ToString();
        }
    }
}
