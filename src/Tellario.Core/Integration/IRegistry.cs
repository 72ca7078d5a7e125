/*
 * Internal abstraction over registry reads, writes and deletions, where every call names its hive
 * through RegistryHiveKind.
 */
namespace Tellario.Core.Integration;

internal interface IRegistry
{
    void SetString(RegistryHiveKind hive, string path, string valueName, string value);
    string? GetString(RegistryHiveKind hive, string path, string valueName);
    bool DeleteValue(RegistryHiveKind hive, string path, string valueName);
    bool KeyExists(RegistryHiveKind hive, string path);
    bool DeleteKeyTree(RegistryHiveKind hive, string path);
    void DeleteKeyIfEmpty(RegistryHiveKind hive, string path);
}

/// <summary>
/// User is zero, so default(RegistryHiveKind) selects User.
/// </summary>
internal enum RegistryHiveKind
{
    User,
    Machine
}
