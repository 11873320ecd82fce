namespace Markdly.Services;

/// <summary>
/// The registry as <see cref="FileAssociations"/> reads and writes it: string values under
/// subkeys of one root (<see cref="WindowsRegistryStore"/> over HKCU).
/// </summary>
public interface IRegistryStore
{
    string? ReadString(string key, string name);
    void WriteString(string key, string name, string value);
    bool KeyExists(string key);
    bool IsKeyEmpty(string key);
    bool ValueExists(string key, string name);
    void DeleteKeyTree(string key);
    void DeleteValue(string key, string name);
}
