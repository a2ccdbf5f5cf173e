/*
 * Holds each icon as a one-character string whose codepoint lies in the Unicode Private Use Area,
 * U+E000 to U+F8FF, so a label shows the intended symbol only when it is drawn with the Material
 * Symbols font; in any other font these characters have no standard glyph. Callers refer to icons
 * by these names instead of raw codepoints, and no two constants share a codepoint.
 */
namespace Ixroto.Owner.Android
{
    /// <summary>
    /// Material Symbols glyph codepoints, centralised in one place.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Each value is a string holding exactly one UTF-16 character, usable wherever text is
        /// expected; any extra character added to a value would be drawn next to the glyph.
        /// </summary>
        public const string Home = "\uE88A";
        public const string Insights = "\uF092";
        public const string BarChart = "\uE26B";
        public const string Inventory2 = "\uE1A1";
        public const string AccountBalanceWallet = "\uE850";
        public const string MoreHoriz = "\uE5D3";
        public const string PointOfSale = "\uF17E";
        public const string QrCodeScanner = "\uF206";
        public const string Search = "\uE8B6";
        public const string Add = "\uE145";
        public const string Close = "\uE5CD";
        public const string ChevronRight = "\uE5CC";
        public const string ArrowBack = "\uE5C4";
        public const string Person = "\uE7FD";
        public const string Group = "\uE7EF";
        public const string Storefront = "\uEA12";
        public const string LocalShipping = "\uE558";
        public const string ReceiptLong = "\uEF6E";
        public const string Payments = "\uEF63";
        public const string TrendingUp = "\uE8E5";
        public const string Warning = "\uE002";
        public const string Error = "\uE000";
        public const string CheckCircle = "\uE86C";
        public const string Sync = "\uE627";
        public const string Settings = "\uE8B8";
        public const string Logout = "\uE9BA";
        public const string Edit = "\uE3C9";
        public const string Delete = "\uE872";
        public const string Visibility = "\uE8F4";
        public const string VisibilityOff = "\uE8F5";
        public const string ShoppingCart = "\uE8CC";
        public const string Inventory = "\uE179";
        public const string Category = "\uE574";
        public const string BadgeIcon = "\uEA67";
        public const string Schedule = "\uE8B5";
        public const string AttachMoney = "\uE227";
        public const string CreditCard = "\uE870";
        public const string AccountCircle = "\uE853";
        public const string Refresh = "\uE5D5";
        public const string ContentCopy = "\uE14D";
        public const string Phone = "\uE0CD";
        public const string CalendarMonth = "\uEBCC";
        public const string Medication = "\uF033";
        public const string Remove = "\uE15B";
        public const string ExpandMore = "\uE5CF";
        public const string ExpandLess = "\uE5CE";
        public const string Check = "\uE5CA";
        public const string History = "\uE889";
        public const string Assignment = "\uE85D";
        public const string SwapHoriz = "\uE8D4";
        public const string Store = "\uE8D1";
        public const string Notifications = "\uE7F4";
        public const string Percent = "\uEB58";
        public const string Savings = "\uE2EB";
        /// <summary>
        /// U+F8FF is the last codepoint of the Private Use Area, so this constant sits at the upper
        /// bound of the range that all these values share.
        /// </summary>
        public const string Wallet = "\uF8FF";
        public const string Description = "\uE873";
        public const string Tune = "\uE429";
        public const string Menu = "\uE5D2";
        public const string Science = "\uEA4B";
        public const string Block = "\uE14B";
        /// <summary>
        /// FlashlightOn and FlashlightOff sit on adjacent codepoints with the On value one higher,
        /// while the Videocam pair below has the Off value one higher, so neither value can be
        /// worked out from its partner.
        /// </summary>
        public const string FlashlightOn = "\uF00B";
        public const string FlashlightOff = "\uF00A";
        public const string Videocam = "\uE04B";
        public const string VideocamOff = "\uE04C";
        public const string Chat = "\uE0B7";
        public const string Send = "\uE163";
        public const string Mic = "\uE029";
        public const string Stop = "\uE047";
        public const string PlayArrow = "\uE037";
        public const string Lock = "\uE897";
        public const string AttachFile = "\uE226";
        /// <summary>
        /// A new constant needs a codepoint in the same range that the icon font defines, otherwise
        /// the font has nothing to draw for it.
        /// </summary>
        public const string InsertDriveFile = "\uE24D";
    }
}
