// Stand-in for the game's platform layer: the distribution platform's local user and its ID.
namespace Splatform;

public static class PlatformManager
{
    public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
}

public class DistributionPlatform
{
    public IUser LocalUser { get; set; }
}

public interface IUser
{
    PlatformUserID PlatformUserID { get; }
}

public class User : IUser
{
    public PlatformUserID PlatformUserID { get; set; }
}

// Written as PLATFORM_USERID, for example Steam_76561198000000001.
public struct PlatformUserID
{
    public string m_platform;
    public string m_userID;

    public PlatformUserID(string id)
    {
        int split = id.IndexOf('_');
        m_platform = split > 0 ? id.Substring(0, split) : "";
        m_userID = id.Substring(split + 1);
    }

    public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);

    public override string ToString() => m_platform + "_" + m_userID;
}
