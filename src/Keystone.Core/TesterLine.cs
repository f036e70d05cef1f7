namespace Keystone.Tester;

/// <summary>One recorded key event for the tester output.</summary>
public sealed record TesterLine(string Key, int Code, uint Vk, uint Scan, bool Extended, bool Up, bool Injected, bool Mouse, string Result);
