/*
 * Enumerates two team-wipe scrap modes: ExposeInternalStorage and ProtectAll.
 */
namespace SelfSortingStoragePLUS;

public enum TeamWipeScrapMode
{
    ExposeInternalStorage,
    ProtectAll
}
