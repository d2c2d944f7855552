/*
 * Numeric and text identifiers for CEIP data: client platform types, HDX domains and grouping
 * modes as enums, with display strings and limits in CeipConstants. The enum values are explicit
 * and not contiguous, so code should use the named members rather than counting positions.
 */
namespace Obrotro.GarbeRia
{
    public enum CEIP_CLIENT_TYPE
    {
        CEIP_CLIENT_TYPE_UNDEFINED = 0,
        CEIP_CLIENT_TYPE_WINDOWS = 1,
        CEIP_CLIENT_TYPE_EPOC = 10,
        CEIP_CLIENT_TYPE_OS2 = 11,
        CEIP_CLIENT_TYPE_DOS32 = 14,
        CEIP_CLIENT_TYPE_UNIX_LINUX = 81,
        CEIP_CLIENT_TYPE_MACINTOSH = 82,
        CEIP_CLIENT_TYPE_iOS = 83,
        CEIP_CLIENT_TYPE_ANDROID = 84,
        CEIP_CLIENT_TYPE_BLACKBERRY = 85,
        CEIP_CLIENT_TYPE_WINDOWSPHONE8_WINRT = 86,
        CEIP_CLIENT_TYPE_WINDOWSMOBILE = 87,
        CEIP_CLIENT_TYPE_BLACKBERRY_PLAYBOOK = 88,
        CEIP_CLIENT_TYPE_HTML5 = 257,
        CEIP_CLIENT_TYPE_JAVA = 261,
        CEIP_CLIENT_TYPE_WINDOWSCE = 7945,
    }

    public enum CEIP_DOMAIN
    {
        CEIP_DOMAIN_UNDEFINED = 0,
        HDX_DOMAIN_MULTIMEDIA = 1,
        HDX_DOMAIN_GRAPHICS = 2,
        HDX_DOMAIN_INTEGRATION = 3,
        HDX_DOMAIN_PRINTING = 4,
        HDX_DOMAIN_IO = 5,
        HDX_DOMAIN_HOSTCORE = 6,
    }

    /// <summary>
    /// Besides undefined, grouping by client type is the only mode.
    /// </summary>
    public enum CEIP_GROUPING
    {
        CEIP_GROUP_UNDEFINED = 0,
        CEIP_GROUP_BY_CLIENT_TYPE = 1,
    }

    /// <summary>
    /// Each domain string pairs with the CEIP_DOMAIN member of the same name. HDX_DOMAIN_SMARTCARD
    /// has no enum member, so mapping from the enum never produces it.
    /// </summary>
    public static class CeipConstants
    {
        public const int CEIP_MAX_STRING_LENGTH = 1024;
        public const int CEIP_GROUPING_NO_HINT = 0;
        public const string CEIP_DOMAIN_UNDEFINED = "Undefined Domain";
        public const string HDX_DOMAIN_MULTIMEDIA = "HDX Multimedia";
        public const string HDX_DOMAIN_GRAPHICS = "HDX Graphics";
        public const string HDX_DOMAIN_INTEGRATION = "HDX Integration";
        public const string HDX_DOMAIN_PRINTING = "HDX Printing";
        public const string HDX_DOMAIN_IO = "HDX Io";
        public const string HDX_DOMAIN_HOSTCORE = "HDX Hostcore";
        public const string HDX_DOMAIN_SMARTCARD = "HDX Smartcard";
    }
}
