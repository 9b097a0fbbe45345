/*
 * Two kinds of listed item: ordinary items and the recycle bin.
 */
namespace DradeLix.Core
{
    public enum ItemKind { Normal, RecycleBin }
}
