/*
 * Defines the numeric command codes 1 to 8: delete, lock, increase, decrease, new item, import,
 * pack selected and repack.
 */
namespace AtlasPacker
{
    public static class AppCommands
    {
        public const uint CMD_DELETE = 0x01;
        public const uint CMD_LOCK = 0x02;
        public const uint CMD_INCREASE = 0x03;
        public const uint CMD_DECREASE = 0x04;
        public const uint CMD_NEW_ITEM = 0x05;
        public const uint CMD_IMPORT = 0x06;
        public const uint CMD_PACK_SELECTED = 0x07;
        public const uint CMD_REPACK = 0x08;
    }
}
